/*
 * Base for a view-start template that runs ahead of a view page and shares that page's writer.
 * Output and every Write method forward to ChildPage. SetupPage must supply the child before
 * ExecutePageHierarchy runs. That method points the child's writer at the target, runs the start
 * template, then renders the child unless the template already called RunPage. The child's
 * previous writer is restored even when execution fails.
 */
namespace Renvolia.Web.Mvc.Razor
{
	using System.Diagnostics.CodeAnalysis;
	using System.IO;
	using System.Threading;
	using Renvolia.Diagnostics.Contracts;
	using Renvolia.Web.Hosting;
	using Renvolia.Web.Templating.Razor;

#pragma warning disable CA1001

	[PublicAPI]
	public abstract class RazorViewStartPage : RazorTemplateBase
	{

		/// <summary>
		/// Stays null until SetupPage assigns it.
		/// </summary>
		public RazorViewPage ChildPage { get; private set; } = null!;

		/// <summary>
		/// Set by RunPage so the child is rendered only once.
		/// </summary>
		internal bool RunPageCalled { get; set; }

		/// <summary>
		/// Lets the parameterless RunPage, called from template code, reuse the token of the
		/// running execution; it is reset to None afterwards.
		/// </summary>
		private CancellationToken ExecutionToken { get; set; }

		internal void SetupPage(RazorViewPage childPage)
		{
			Contract.NotNull(childPage);
			this.ChildPage = childPage;
		}

		internal override void ExecutePageHierarchy(TextWriter writer, CancellationToken ct)
		{
			if (ct.CanBeCanceled) ct.ThrowIfCancellationRequested();

			var prevOutput = this.ChildPage.Output;

			try
			{
				this.ChildPage.Output = writer;
				this.ExecutionToken = ct;
				this.Execute();

				if (!this.RunPageCalled)
				{
					this.RunPage(ct);
				}
			}
			finally
			{
				this.ExecutionToken = CancellationToken.None;
				this.ChildPage.Output = prevOutput;
			}
		}

		public void RunPage()
		{
			RunPage(this.ExecutionToken);
		}

		public void RunPage(CancellationToken ct)
		{
			if (ct.CanBeCanceled) ct.ThrowIfCancellationRequested();
			this.RunPageCalled = true;
			// Output is the child's writer, which ExecutePageHierarchy pointed at the target.
			this.ChildPage.ExecutePageHierarchy(this.Output, ct);
		}

		/// <summary>
		/// Both directions proxy the child's writer, so the start template and the page write to
		/// the same place.
		/// </summary>
		public override TextWriter Output
		{
			get => this.ChildPage.Output;
			internal set => this.ChildPage.Output = value;
		}

		public UrlHelper Url => this.ChildPage.Url;

		public MvcHtmlHelper Html => this.ChildPage.Html;

		#region WriteTo..


		public override void Write(HelperResult result)
		{
			this.ChildPage.Write(result);
		}

		public override void Write(object value)
		{
			this.ChildPage.Write(value);
		}

		public override void WriteLiteral(string value)
		{
			this.ChildPage.WriteLiteral(value);
		}

		public override void WriteAttribute(string name, PositionTagged<string> prefix, PositionTagged<string> suffix, params AttributeValue[] values)
		{
			this.ChildPage.WriteAttribute(name, prefix, suffix, values);
		}

		public override void WriteAttributeTo(TextWriter output, string name, PositionTagged<string> prefix, PositionTagged<string> suffix, params AttributeValue[] values)
		{
			this.ChildPage.WriteAttributeTo(output, name, prefix, suffix, values);
		}

		#endregion

	}

}
