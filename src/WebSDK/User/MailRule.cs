/*
 * Represents one user mail filter rule, for either received or sent mail, and reads, saves,
 * deletes and reorders its database row. The RuleType given at construction decides which set of
 * stored procedures each database method calls, so a rule has to be built with the type it was
 * stored under. Constructing with an id loads the row at once, while the internal constructor only
 * records the id and sequence. Remove, Update and the Move methods do nothing when the id is
 * Guid.Empty.
 */
using System;
using System.Data.SqlClient;

namespace TORVINIA.MailCarrier.WebSDK.User
{
	public class MailRule
	{
		#region private member
		private Guid _id = Guid.Empty;
		private string _name = "";
		private bool _apply;
		private CompareFieldType _target = CompareFieldType.From;
		private string _keyword = "";
		private OperatorType _operator = OperatorType.Contain;
		private ActionType _action = ActionType.Move;
		private string _actionParam = "";
        /// <summary>
        /// Position of the rule in the user's ordered list, set by Load or the internal
        /// constructor; the Move methods send it as the current position.
        /// </summary>
        private int _sequence;
        /// <summary>
        /// Chooses between the received-mail procedures (McUserFilter*) and the sent-mail ones
        /// (McUserFilter2*) in each database method.
        /// </summary>
        private RuleType _ruleType;
		#endregion

        /// <summary>
        /// 受信メールルール処理クラス
        /// </summary>
        /// <param name="ruleType">ルール種別（受信メール or 送信メール）</param>
        public MailRule(RuleType ruleType = RuleType.Received)
		{
            _ruleType = ruleType;
		}

        /// <summary>
        /// 受信メールルール処理クラス
        /// </summary>
        /// <param name="id">フィルタID</param>
        /// <param name="ruleType">ルール種別（受信メール or 送信メール）</param>
        public MailRule(Guid id, RuleType ruleType = RuleType.Received)
		{
			_id = id;
            _ruleType = ruleType;
			Load();
		}

        /// <summary>
        /// 受信メールルール処理クラス
        /// </summary>
        /// <param name="id">フィルタID</param>
        /// <param name="sequence">シーケンス</param>
        /// <param name="ruleType">ルール種別（受信メール or 送信メール）</param>
        internal MailRule(Guid id, int sequence, RuleType ruleType = RuleType.Received)
		{
			// Nothing is loaded, so the other settings keep their defaults.
			_id = id;
            _sequence = sequence;
            _ruleType = ruleType;
		}

		public Guid ID
		{
			get { return _id; }
		}

		public string Name
		{
			get { return _name; }
			set { _name = value; }
		}
		
		public bool Apply
		{
			get { return _apply;}
			set { _apply = value; }
		}

		public CompareFieldType CompareField
		{
			get { return _target; }
			set { _target = value; }
		}

		public string Keyword
		{
			get { return _keyword; }
			set { _keyword = value; }
		}

		public OperatorType Operator
		{
			get { return _operator; }
			set { _operator = value; }
		}

		public ActionType Action
		{
			get { return _action; }
			set { _action = value; }
		}

        /// <summary>
        /// Read-only, because the type is fixed at construction.
        /// </summary>
        public RuleType RuleTypeName
        {
            get { return _ruleType; }
        }

		public string ActionParam
		{	//	for action Move, Folder ID
			get { return _actionParam; }
			set { _actionParam = value; }
		}

		/// <summary>
		/// Both tables are read through the same uf_ column names, and only a single matching row
		/// fills the fields.
		/// </summary>
		private void Load()
		{
			using (SqlConnection conn = new SqlConnection(GlobalConfig.ConnString))
			{
                System.Data.DataSet rule;

                if (_ruleType == RuleType.Received)
                    rule = TORVINIA.MailCarrier.StgBase.Mcsp.McUserFilterSelectById(conn, _id);
                else
                    rule = TORVINIA.MailCarrier.StgBase.Mcsp.McUserFilter2SelectById(conn, _id);

				if(rule.Tables[0].Rows.Count == 1)
				{
					System.Data.DataRow row = rule.Tables[0].Rows[0];
					_apply = (bool)row["uf_use"];
					_name = (string)row["uf_name"];
					_target = (CompareFieldType)row["uf_target"];
					_keyword = (string)row["uf_keyword"];
					_operator = (OperatorType)row["uf_condition"];
					_action = (ActionType)row["uf_action"];
					_actionParam = (string)row["uf_action_info"];
					_sequence = (int)row["uf_sequence"];
				}
			}
		}

        /// <summary>
        /// The rule id and domainUserId are both passed to the delete procedure.
        /// </summary>
        public void Remove(Guid domainUserId)
		{
			if(_id != Guid.Empty)
			{
				SqlConnection conn = new SqlConnection(GlobalConfig.ConnString);
				try
				{
					conn.Open();
                    if (_ruleType == RuleType.Received)
                        TORVINIA.MailCarrier.StgBase.Mcsp.McUserFilterDelete(conn, null, _id, domainUserId);
                    else
                        TORVINIA.MailCarrier.StgBase.Mcsp.McUserFilter2Delete(conn, null, _id, domainUserId);
				}
				finally
				{
					conn.Close();
				}
			}
		}

        /// <summary>
        /// Sends the current sequence and one less, e.g. 3 and 2, with no bounds check here, so
        /// from sequence 1 the target passed is 0. _sequence is not changed afterwards, so the
        /// instance still holds the old position.
        /// </summary>
        public void MoveUp(Guid domainUserId)
		{
			if(_id != Guid.Empty)
			{
				SqlConnection conn = new SqlConnection(GlobalConfig.ConnString);
				try
				{
					conn.Open();
                    if (_ruleType == RuleType.Received)
                        TORVINIA.MailCarrier.StgBase.Mcsp.McUserFilterSequenceUpdate(conn, null, _id, domainUserId, _sequence, _sequence - 1);
                    else
                        TORVINIA.MailCarrier.StgBase.Mcsp.McUserFilter2SequenceUpdate(conn, null, _id, domainUserId, _sequence, _sequence - 1);
				}
				finally
				{
					conn.Close();
				}
			}
		}

        /// <summary>
        /// The target is always 1, the first position.
        /// </summary>
        public void MoveTop(Guid domainUserId)
        {
			if(_id != Guid.Empty)
			{
			SqlConnection conn = new SqlConnection(GlobalConfig.ConnString);
				try
				{
					conn.Open();
                    if (_ruleType == RuleType.Received)
                        TORVINIA.MailCarrier.StgBase.Mcsp.McUserFilterSequenceUpdate(conn, null, _id, domainUserId, _sequence, 1);
                    else
                        TORVINIA.MailCarrier.StgBase.Mcsp.McUserFilter2SequenceUpdate(conn, null, _id, domainUserId, _sequence, 1);
				}
				finally
				{
					conn.Close();
				}
			}
		}

        /// <summary>
        /// Sends _sequence + 1, e.g. 3 and 4, without checking it against the last position.
        /// </summary>
        public void MoveDown(Guid domainUserId)
        {
			if(_id != Guid.Empty)
			{
				SqlConnection conn = new SqlConnection(GlobalConfig.ConnString);
				try
				{
					conn.Open();
                    if (_ruleType == RuleType.Received)
                        TORVINIA.MailCarrier.StgBase.Mcsp.McUserFilterSequenceUpdate(conn, null, _id, domainUserId, _sequence, _sequence + 1);
                    else
                        TORVINIA.MailCarrier.StgBase.Mcsp.McUserFilter2SequenceUpdate(conn, null, _id, domainUserId, _sequence, _sequence + 1);
				}
				finally
				{
					conn.Close();
				}
			}
		}

        /// <summary>
        /// Looks up the highest sequence for this user in the table that matches the rule type and
        /// sends it as the target; e.g. with 5 rules, a rule at 2 is sent with 5. The lookup and
        /// the update share one open connection.
        /// </summary>
        public void MoveBottom(Guid domainUserId)
        {
			if(_id != Guid.Empty)
			{
				SqlConnection conn = new SqlConnection(GlobalConfig.ConnString);
				try
				{
					conn.Open();
                    if (_ruleType == RuleType.Received)
                    {
                        int max = TORVINIA.MailCarrier.StgBase.McspEx.GetMaxUserFilterSequence(conn, domainUserId);
                        TORVINIA.MailCarrier.StgBase.Mcsp.McUserFilterSequenceUpdate(conn, null, _id, domainUserId, _sequence, max);
                    }
                    else
                    {
                        int max = TORVINIA.MailCarrier.StgBase.McspEx.GetMaxUserFilter2Sequence(conn, domainUserId);
                        TORVINIA.MailCarrier.StgBase.Mcsp.McUserFilter2SequenceUpdate(conn, null, _id, domainUserId, _sequence, max);
                    }
				}
				finally
				{
					conn.Close();
				}
			}
		}

		/// <summary>
		/// Writes all fields including _sequence, storing Apply as 1 or 0 and the enums as
		/// integers.
		/// </summary>
		public void Update()
		{
			if(_id != Guid.Empty)
			{
				SqlConnection conn = new SqlConnection(GlobalConfig.ConnString);
				try
				{
					conn.Open();
                    if (_ruleType == RuleType.Received)
                        TORVINIA.MailCarrier.StgBase.Mcsp.McUserFilterUpdate(conn, null, _id, _name, (_apply? 1:0),
                                                            (int)_target, _keyword, (int)_operator, (int)_action, _actionParam, _sequence);
                    else
                        TORVINIA.MailCarrier.StgBase.Mcsp.McUserFilter2Update(conn, null, _id, _name, (_apply ? 1 : 0),
                                                            (int)_target, _keyword, (int)_operator, (int)_action, _actionParam, _sequence);
				}
				finally
				{
					conn.Close();
				}
			}
		}

		/// <summary>
		/// Each value is a single bit, so fields can be combined; e.g. From | Subject is 5.
		/// </summary>
		[Flags]
		public enum CompareFieldType
		{
			From	= 1,
			To		= 2,
			Subject = 4,
			Body	= 8,	//	Body = Subject + Body
			Attach	= 16,	//	Attach = Subject + Attach
			Cc		= 32,
			HeaderName = 64
		}

		/// <summary>
		/// Numbering starts at 1 and matches the integer stored in uf_condition.
		/// </summary>
		public enum OperatorType
		{
			Contain			= 1,
			NotContain		= 2,
			ContainOneWord	= 3,
			StartWith		= 4,
			EndWith			= 5,
			Equal			= 6,
			RegEx			= 7
		}

		/// <summary>
		/// Move is the only action and is stored in uf_action as 1.
		/// </summary>
		public enum ActionType
		{
			Move			= 1
		}

        /// <summary>
        /// Stored as 1 and 2; Received is the default for each constructor.
        /// </summary>
        public enum RuleType
        {
            Received    = 1,
            Sent        = 2
        }
	}
}
