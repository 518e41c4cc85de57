/*
 * Holds a flat snapshot of an approval document as it relates to one person: document, person and
 * domain ids, subject, code, dates, status, step counters, rights and drafter. Every member is a
 * plain get/set pair with no validation or database access; the object is only filled and read by
 * other code.
 */
namespace TORVINIA.MailCarrier.WebSDK.Approval
{
	using System;
	using System.Data.SqlClient;

	public class ApprovalDocPerson
	{
		private Guid _apdId = Guid.Empty;
		private Guid _appId = Guid.Empty;
		private Guid _domainId = Guid.Empty;
		private string _subject = "";
		private string _code = "";
		private DateTime _createDate = DateTime.MinValue;
		/// <summary>
		/// Nullable, so a missing approval date is null here, while CreateDate and ReadDate mark
		/// absence with DateTime.MinValue instead; test each one accordingly.
		/// </summary>
		private DateTime? _apvDate = null;
		private DateTime _readDate = DateTime.MinValue;
		/// <summary>
		/// When never assigned, this holds the enum's zero value, ApprovalDocument.ApdStatus.Edit.
		/// </summary>
		private ApprovalDocument.ApdStatus _status;
		private int _keepDays = 0;
		private int _securityLevel = 0;
		private int _completeStep = 0;
		private int _attchCount = 0;
		private int _personStep = 0;
		/// <summary>
		/// Kept as a raw int with no cast or range check, unlike the enum-typed rights on
		/// ApprovalPerson.
		/// </summary>
		private int _rights = 0;
		private string _drafter = "";

		public Guid DocumentID
		{
			get { return _apdId; }
			set { _apdId = value; }
		}

		public Guid PersonID
		{
			get { return _appId; }
			set { _appId = value; }
		}

		public Guid DomainID
		{
			get { return _domainId; }
			set { _domainId = value; }
		}

		public string Subject
		{
			get { return _subject; }
			set { _subject = value; }
		}

		public string Code
		{
			get { return _code; }
			set { _code = value; }
		}

		public DateTime CreateDate
		{
			get { return _createDate; }
			set { _createDate = value; }
		}

		public DateTime? ApvDate
		{
			get { return _apvDate; }
			set { _apvDate = value; }
		}

		public ApprovalDocument.ApdStatus Status
		{
			get { return _status; }
			set { _status = value; }
		}

		public int KeepDays
		{
			get { return _keepDays; }
			set { _keepDays = value; }
		}

		public int SecurityLevel
		{
			get { return _securityLevel; }
			set { _securityLevel = value; }
		}

		public int CompleteStep
		{
			get { return _completeStep; }
			set { _completeStep = value; }
		}

		public int AttachCount
		{
			get { return _attchCount; }
			set { _attchCount = value; }
		}

		public int PersonStep
		{
			get { return _personStep; }
			set { _personStep = value; }
		}

		public int PersonRights
		{
			get { return _rights; }
			set { _rights = value; }
		}

		public DateTime ReadDate
		{
			get { return _readDate; }
			set { _readDate = value; }
		}

		public string Drafter
		{
			get { return _drafter; }
			set { _drafter = value; }
		}
	}
}
