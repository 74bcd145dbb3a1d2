namespace Renvolia.Web.Mvc.Views
{
	using Renvolia.Serialization;
	using JetBrains.Annotations;
	using System.IO;

	/// <summary>Base class for all MVC WebControls</summary>
	public abstract class MvcWebControl : IHtmlStringWriter
	{

		/// <summary>Generate the HTML representation of the Web Control to the output</summary>
		protected abstract void RenderControl(TextWriter output);

		[NotNull]
		public string Class { get; }

		[NotNull]
		public string Id { get; }

		/// <summary>Custom Pre-Rendering logic for the control</summary>
		protected virtual void OnBeforeRender()
		{ }

		/// <summary>Custom Post-Rendering logic for the control</summary>
		protected virtual void OnAfterRender()
		{ }

		/// <summary>
		/// The hooks always run in this order; there is no try/finally, so OnAfterRender is skipped
		/// if RenderControl throws.
		/// </summary>
		public void RenderTo(TextWriter output)
		{
			this.OnBeforeRender();
			this.RenderControl(output);
			this.OnAfterRender();
		}

		void IHtmlStringWriter.WriteHtmlTo(TextWriter writer)
		{
			this.RenderTo(writer);
		}

		private static readonly string ControlIdCounter = "$_ControlId";

		protected MvcWebControl([NotNull] MvcViewContext context, string @class, string id)
		{
			// With no class given, the runtime type name is used, so a subclass keeps its own
			// name.
			this.Class = @class ?? this.GetType().Name;
			this.Id = id ?? GenerateNewControlId(context);
		}

		/// <summary>Generate an ID that is unique to the current rendering</summary>
		public static string GenerateNewControlId([NotNull] MvcViewContext context)
		{
			// The counter lives in ViewData, so IDs are unique only within one rendering: the
			// first is "ID000001". D6 is a minimum width, so past 999999 the IDs get longer.
			int next = context.ViewData.Get<int>(ControlIdCounter, 0) + 1;
			context.ViewData[ControlIdCounter] = next;
			return "ID" + next.ToString("D6");
		}

	}

}
