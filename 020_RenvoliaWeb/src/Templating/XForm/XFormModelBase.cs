/*
 * Holds the name, attributes, values and children of a form-model node as settable properties. The
 * protected Get* helpers create an empty collection the first time one is needed. The public With*
 * methods append to those collections and return the node cast to its concrete type T, so calls
 * chain.
 */
namespace Renvolia.Web.Templating.XForm
{
	using System;
	using System.Collections.Generic;

	public abstract class XFormModelBase<T> : IXFormModelNode
		where T : XFormModelBase<T>
	{
		public abstract ModelType Type { get; }

		public string Name { get; set; }

		public IList<IXFormModelNode> Children { get; set; }

		public IDictionary<string, object> Attributes { get; set; }

		public IList<XFormModel.ValueItem> Values { get; set; }

		protected virtual IList<IXFormModelNode> GetChildren()
		{
			if (this.Children == null)
			{
				this.Children = new List<IXFormModelNode>();
			}
			return this.Children;
		}

		protected virtual IDictionary<string, object> GetAttributes()
		{
			if (this.Attributes == null)
			{
				// Keys are case-insensitive, so keys that differ only in case collide.
				this.Attributes = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
			}
			return this.Attributes;
		}

		protected virtual IList<XFormModel.ValueItem> GetValues()
		{
			if (this.Values == null)
			{
				this.Values = new List<XFormModel.ValueItem>();
			}
			return this.Values;
		}

		protected virtual void AddValues(IEnumerable<XFormModel.ValueItem> values)
		{
			if (values == null) return;
			var target = this.GetValues();
			foreach (var item in values)
			{
				target.Add(item);
			}
		}

		public T WithChildren(params IXFormModelNode[] children)
		{
			if (children != null && children.Length > 0)
			{
				var target = this.GetChildren();
				// Factory-built nodes hold the params array itself, and an array reports
				// IsReadOnly, so its children are copied into a List before any are added.
				if (target.IsReadOnly)
				{
					target = new List<IXFormModelNode>(target);
					this.Children = target;
				}
				foreach (var child in children)
				{
					target.Add(child);
				}
			}
			return (T)(object) this;
		}

		public T WithOptGroup(string label, params XFormModel.ValueItem[] items)
		{
			return WithOptGroup(label, (IList<XFormModel.ValueItem>) items);
		}

		/// <summary>
		/// Adds one OptGroup entry whose Label is label and whose Children are items; null items
		/// serialize as an empty list.
		/// </summary>
		public T WithOptGroup(string label, IList<XFormModel.ValueItem> items = null)
		{
			var group = new XFormModel.ValueItem(ValueMode.OptGroup, null, label, items);

			var target = this.GetValues();
			target.Add(group);

			return (T) (object) this;
		}
	}
}
