using System;

namespace TORVINIA.MailCarrier.WebSDK.Calendar.iCalendar.Parser
{
	/// <summary>
	/// Receives the content lines Parser reads, already split into tokens. Names (properties,
	/// parameters, BEGIN/END values, RRULE parts) come as element names: lowercased, "X-" turned
	/// into "x_", and hyphens dropped with the next letter upper-cased ("LAST-MODIFIED" gives
	/// "lastModified"). BEGIN/END values starting with V are capitalized ("Vevent"). Values come
	/// unquoted and XML-escaped. A line with a syntax error produces no calls at all.
	/// One property line produces one of these sequences:
	///   RRULE/EXRULE            doResourceBegin(id), doAttribute per rule part and parameter, doEnd(id)
	///   ATTENDEE/ORGANIZER      doID(id), doMailto(value), doAttribute per parameter, doEnd(id)
	///   date-time properties    doID(id), doValueProperty(value, VALUE= or null), doAttribute per parameter, doEnd(id)
	///   ACTION/CLASS/STATUS/... doID(id), doSymbolic(value), or doResource(value) when the value is not a plain name
	///   VALUE=URI, URL, TZURL   doID(id), doURIResource(value)
	///   any other property      doID(id), [doIprop(value, VALUE=) when a VALUE= is given], doRest(value, id)
	/// </summary>
	public interface IEmitter
	{
		/// <summary>Set by the Parser constructor to the parser that feeds this emitter.</summary>
		Parser VParser { get; set; }

		/// <summary>Called once before the first line.</summary>
		void doIntro();
		/// <summary>Called once after the last line, also when there were errors.</summary>
		void doOutro();
		/// <summary>BEGIN of a block that is neither VCALENDAR, a component nor a resource (X- blocks).</summary>
		void doBegin(Token t);
		/// <summary>END of any block, and the end of a property line that takes attributes.</summary>
		void doEnd(Token t);
		/// <summary>BEGIN:VALARM, BEGIN:STANDARD, BEGIN:DAYLIGHT, and the start of an RRULE/EXRULE line.</summary>
		void doResourceBegin(Token t);
		/// <summary>BEGIN:VCALENDAR, or a component BEGIN right after doComponent.</summary>
		void doComponentBegin(Token t);
		/// <summary>Before BEGIN:VEVENT, VTODO, VJOURNAL, VFREEBUSY or VTIMEZONE.</summary>
		void doComponent();
		/// <summary>After the doEnd of one of those components.</summary>
		void doEndComponent();
		/// <summary>The name of a property line.</summary>
		void doID(Token t);
		/// <summary>The enumerated value of ACTION, CALSCALE, CLASS, STATUS or TRANSP.</summary>
		void doSymbolic(Token t);
		/// <summary>The value of one of those properties when it is not a plain name.</summary>
		void doResource(Token t);
		/// <summary>A URI value (VALUE=URI, or URL and TZURL).</summary>
		void doURIResource(Token t);
		/// <summary>The calendar address of ATTENDEE or ORGANIZER, as written ("mailto:a@b").</summary>
		void doMailto(Token t);
		/// <summary>A date, date-time or duration value; iprop is the VALUE= parameter or null.</summary>
		void doValueProperty(Token t, Token iprop);
		/// <summary>The VALUE= type of a plain property, given before its doRest.</summary>
		void doIprop(Token t, Token iprop);
		/// <summary>The value of a plain property, with text escapes decoded; ends the property.</summary>
		void doRest(Token t, Token id);
		/// <summary>A parameter (KEY=value, values of a list joined by ',') or an RRULE part.</summary>
		void doAttribute(Token key, Token val);
		/// <summary>Raw output; the parser itself does not call it.</summary>
		void emit(string val);
	}
}
