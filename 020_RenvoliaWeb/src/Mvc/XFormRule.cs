/*
 * Holds one client-side form rule and renders it as a five-element script array for BeginUI's
 * loadRules call. On, When and Do fall back to submit, true and set when null or empty.
 */
using System;
using Renvolia.Serialization;

namespace Renvolia.Web.Mvc
{
	public class XFormRule
	{
		private string m_on;
		private string m_when;
		private string m_do;

		public string On
		{
			get { return !String.IsNullOrEmpty(m_on) ? m_on: "submit"; }
			set { m_on = value; }
		}

		public string When
		{
			get { return !String.IsNullOrEmpty(m_when) ? m_when : "true"; }
			set { m_when = value; }
		}

		public string Do
		{
			get { return !String.IsNullOrEmpty(m_do) ? m_do : "set"; }
			set { m_do = value; }
		}
		
		public string Ref { get; set; }

		public string Value { get; set; }

		public XFormRule() { }

		public XFormRule(string on, string when, string @do, string @ref)
		{
			m_on = on;
			m_when = when;
			m_do = @do;
			this.Ref = @ref;
		}

		public XFormRule(string on, string when, string @do, string @ref, string value)
			: this(on, when, @do, @ref)
		{
			this.Value = value;
		}

		/// <summary>
		/// On and Do are placed between the quotes as-is, while When, Ref and Value pass through
		/// ToJavascriptString.
		/// </summary>
		public override string ToString()
		{
			return "['" + On
				+ "','" + JavaScriptEncoder.ToJavascriptString(When)
				+ "','" + Do
				+ "','" + JavaScriptEncoder.ToJavascriptString(Ref)
				+ "','" + JavaScriptEncoder.ToJavascriptString(Value) + "']";
		}

	}

}
