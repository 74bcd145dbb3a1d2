/*
 * Base for structural elements that parse their part once and keep the result. The first read of
 * Content, or of m_hasLoadedContent.Value by a subclass, parses the whole part and then runs the
 * AfterContentParsed hook.
 */
using System;

namespace Renvolia.Watchdoc.PDL.Microsoft.Xps.XPSReboot
{
	public abstract class XpsStructuralElementKeepContent<TContent> : XpsStructuralElement<TContent> where TContent : XpsContentElement
	{
		protected XpsStructuralElementKeepContent(string name, XpsDocument xpsDocument, XpsPackagePart xpsPackagePart) : base(name, xpsDocument, xpsPackagePart)
		{
			// A Lazy in its default thread-safety mode runs LoadContentOnce at most once. An
			// exception thrown there is cached and rethrown on every later read.
			m_hasLoadedContent = new Lazy<bool>(LoadContentOnce);
		}

		public TContent Content { get { _ = m_hasLoadedContent.Value; return m_content; } }

		bool LoadContentOnce()
		{
			m_content = LoadContent(XpsDOMParserValueCreationStrategy.All); // Parse everything once
			AfterContentParsed(m_content);
			return true;
		}

		protected virtual void AfterContentParsed(TContent content) { }

		protected Lazy<bool> m_hasLoadedContent;
		TContent m_content;
	}
}
