namespace Renvolia.Web.Mvc.Razor
{
	using System.Globalization;
	using System.Web.Razor.Generator;
	using System.Web.Razor.Parser;

	/// <summary>C# code parser of the Razor views, with the "@model TModel" directive: the page then derives from the engine's base page type closed over TModel</summary>
	public class MvcCSharpRazorCodeParser : CSharpCodeParser
	{
		private const string ModelKeyword = "model";

		public MvcCSharpRazorCodeParser()
		{
			MapDirectives(ModelDirective, ModelKeyword);
		}

		protected virtual void ModelDirective()
		{
			AssertDirective(ModelKeyword);
			AcceptAndMoveNext();
			BaseTypeDirective("The 'model' keyword must be followed by a type name on the same line.", modelType => new SetModelTypeCodeGenerator(modelType));
		}

		/// <summary>Sets the base type of the page to "{DefaultBaseClass}&lt;{model}&gt;"</summary>
		private sealed class SetModelTypeCodeGenerator : SetBaseTypeCodeGenerator
		{
			public SetModelTypeCodeGenerator(string modelType)
				: base(modelType)
			{ }

			protected override string ResolveType(CodeGeneratorContext context, string baseType)
			{
				return string.Format(CultureInfo.InvariantCulture, "{0}<{1}>", context.Host.DefaultBaseClass, baseType);
			}
		}
	}

}
