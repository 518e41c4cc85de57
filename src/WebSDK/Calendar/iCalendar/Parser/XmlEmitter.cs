/*
 * Builds an XML document as a string by appending fragments when a parser calls the IEmitter
 * methods. ToXmlString returns the accumulated text. Well-formed output depends on the caller's
 * order of calls. For example, doID writes an open start tag "<name" that is finished either by
 * doSymbolic, doResource or doURIResource, which self-close it, or by doMailto, doValueProperty or
 * doRest, which write ">" and content. doOutro and doIprop append nothing.
 */
using System;
using System.Text;

namespace TORVINIA.MailCarrier.WebSDK.Calendar.iCalendar.Parser
{
	class XmlEmitter : IEmitter
	{
		private StringBuilder accumulator;
		private Parser parser;
		
		public XmlEmitter()
		{
			this.accumulator = new StringBuilder();
		}
		public Parser VParser
		{
			get { return this.parser; }
			set { this.parser = value; }
		}		
		public string ToXmlString()
		{
			return this.accumulator.ToString();
		}
		#region IEmitter Members
		public void doIntro()
		{
			this.accumulator.Append("<?xml version=\"1.0\" encoding=\"utf-8\"?>");
		}
		public void doOutro()
		{
		}
		public void doBegin(Token t)
		{
			this.accumulator.Append("<"+t.TokenText+">");
		}
		public void doEnd(Token t)
		{
			this.accumulator.Append("</"+t.TokenText+">");
		}
		public void doResourceBegin(Token t)
		{
			this.accumulator.Append("<"+t.TokenText+">");
		}
		public void doComponentBegin(Token t)
		{
			this.accumulator.Append("<"+t.TokenText+">");
		}
		public void doComponent()
		{
			this.accumulator.Append("<component>");
		}
		public void doEndComponent()
		{
			this.accumulator.Append("</component>");
		}
		public void doID(Token t)
		{
			this.accumulator.Append("<"+t.TokenText);
		}
		/// <summary>
		/// The value is lowercased first and then camel-cased, so the case of the input text does
		/// not affect the output.
		/// </summary>
		public void doSymbolic(Token t)
		{
			this.accumulator.Append(" res='" + Token.CamelCase(t.TokenText.ToLower())+"'/>");
		}
		public void doResource(Token t)
		{
			this.accumulator.Append(" res='" + t.TokenText + "'/>");
		}
		public void doURIResource(Token t)
		{
			this.accumulator.Append(" res='uri:" + t.TokenText + "'/>");
		}
		public void doMailto(Token t)
		{
			this.accumulator.Append("><calAddress>" + t.TokenText+"</calAddress>");
		}
		/// <summary>
		/// With an iprop, the value is wrapped in an element named after the camel-cased iprop.
		/// Only date and dateTime values are reformatted; other values are camel-cased.
		/// </summary>
		public void doValueProperty(Token t, Token iprop)
		{
			this.accumulator.Append(">");
			string ip;
			string tt;
			if (iprop != null)
			{
				ip = Token.CamelCase(iprop.TokenText.ToLower());
				if (ip == "date")
				{
					tt = Token.ParseDate(t.TokenText);
				}
				else if (ip == "dateTime")
				{
					tt = Token.ParseDateTime(t.TokenText);
				}
				else
				{
					tt = Token.CamelCase(t.TokenText.ToLower());
				}
				this.accumulator.Append("<" + ip + ">" + tt + "</" + ip + ">");				
			}
			else
			{
				string str = t.TokenText;
				// Durations that start with "PT" or "-PT" are converted to a signed total of
				// minutes. Any other value is treated as a date-time.
				if (str.IndexOf("-PT")==0 || str.IndexOf("PT")==0)
				{
					int minute = 0;
					System.Text.RegularExpressions.Regex reg = new System.Text.RegularExpressions.Regex(@"((?<day>[0-9]+)D)?((?<hour>[0-9]+)H)?((?<min>[0-9]+)M)?", System.Text.RegularExpressions.RegexOptions.Compiled | System.Text.RegularExpressions.RegexOptions.IgnoreCase);
					// Every group in the pattern is optional, so it also produces empty matches at
					// positions such as '-', 'P' and 'T'. Those matches add nothing because their
					// groups are empty. For "-PT1H30M", only the "1H30M" match counts: 1*60 + 30 =
					// 90, which is then negated to -90.
					foreach(System.Text.RegularExpressions.Match m in reg.Matches(str))
					{
						string day_value = m.Groups["day"].Value;
						if(day_value != "")
						{
							minute += int.Parse(day_value)* 24 *60;
						}
						string hour_value = m.Groups["hour"].Value;
						if(hour_value != "")
						{
							minute += int.Parse(hour_value)*60;
						}
						string min_value = m.Groups["min"].Value;
						if(min_value != "")
						{
							minute += int.Parse(min_value);
						}
					}
					// Indexing is possible here because str is known to start with "PT" or "-PT".
					if (str[0] == '-')
						minute = -minute;

					this.accumulator.Append("<relatedMinute>" + minute.ToString() + "</relatedMinute>");
				}
				else
				{
					this.accumulator.Append("<dateTime>" + Token.ParseDateTime(t.TokenText) + "</dateTime>");
				}
			}
		}
		public void doIprop(Token t,Token iprop)
		{
		}
		public void doRest(Token t, Token id)
		{
			this.accumulator.Append(">" + t.TokenText + "</" + id.TokenText + ">");
		}
		public void doAttribute(Token key, Token val)
		{
			string attr;
			// Only the "until" attribute is converted as a date-time; every other attribute value
			// is written exactly as given.
			if (key.TokenText == "until")
			{
				attr = Token.ParseDateTime(val.TokenText);
			}
			else
			{
				attr = val.TokenText;
			}
			this.accumulator.Append("<" + key.TokenText + ">" + attr + "</" + key.TokenText + ">");
		}
		/// <summary>
		/// Appends raw text straight into the output, with no tags added around it.
		/// </summary>
		public void emit(System.String val)
		{	
			this.accumulator.Append(val);
		}
		#endregion
	}
}
