namespace Renvolia.Web.Templating.XForm
{
	using System.Collections.Generic;

	/// <summary>Node of an XForm model (a field or a group of fields), written as a script array by <see cref="XFormModel.Javascriptify"/></summary>
	public interface IXFormModelNode
	{
		ModelType Type { get; }

		string Name { get; }

		IDictionary<string, object> Attributes { get; }

		IList<XFormModel.ValueItem> Values { get; }

		IList<IXFormModelNode> Children { get; }
	}

}
