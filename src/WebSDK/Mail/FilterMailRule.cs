/*
 * Chooses the folder that stores a user's outgoing message by running the user's filter rules
 * against the parsed EML file. Run loads the rules from the database. For each rule it builds a
 * list of text targets from the message and tests them with the rule's operator. The first
 * matching rule's ActionParam is taken as a folder GUID. If nothing matches, an error occurs while
 * parsing or matching, or ExistFolder cannot find the chosen folder, the root of the user's sent
 * box is returned.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Collections.Generic;
using System.Web;
using TORVINIA.MailCarrier.StgBase;
using TORVINIA.MailCarrier.WebSDK.User;
using System.Text.RegularExpressions;
namespace TORVINIA.MailCarrier.WebSDK.Mail {
	internal class FilterMailRule {

		public FilterMailRule() {
		}

		/// <summary>
		/// 메일의 저장 Box 설정(기본은 보낸 편지함)
		/// </summary>
		/// <param name="duId"></param>
		/// <param name="emlPath">EML input path</param>
		/// <returns></returns>
		public Guid Run(Guid duId, string emlPath) {
			// Guid.Empty means no folder has been chosen yet; the final check replaces it with the
			// sent-box root.
			Guid folderId = Guid.Empty;
			List<MailRule> rules = new List<MailRule>();
			// load data.
			using(SqlConnection conn = new SqlConnection(GlobalConfig.ConnString)) {
				// Rules are tried in the order the rows are returned, and the first match wins.
				// Errors while loading propagate, because this block is outside the try.
				DataSet ds = Mcsp.McUserFilter2SelectOnlyUseByUser(conn, duId);
				foreach(DataRow row in ds.Tables[0].Rows) {
					MailRule rule = new MailRule((Guid)row["uf_id"], (int)row["uf_sequence"], MailRule.RuleType.Sent);
					rule.Apply = (bool)row["uf_use"];
					rule.Name = (string)row["uf_name"];
					rule.CompareField = (MailRule.CompareFieldType)row["uf_target"];
					rule.Keyword = (string)row["uf_keyword"];
					rule.Operator = (MailRule.OperatorType)row["uf_condition"];
					rule.Action = (MailRule.ActionType)row["uf_action"];
					rule.ActionParam = (string)row["uf_action_info"];
					rules.Add(rule);
				}
			}


			// With no rules the EML file is never opened.
			if(rules.Count > 0) {
				Message msg = new Message(emlPath);
				try {
					bool matched = false;
					List<string> targets = new List<string>();

					msg.Load(false);

					foreach(MailRule rule in rules) {
						// The list is reused for each rule, so it must be emptied before targets
						// are built.
						targets.Clear();
						// target 생성
						if((rule.CompareField & MailRule.CompareFieldType.From) > 0) {
							targets.Add(msg.FromName);
							targets.Add(msg.FromAddress);
						}
						else if((rule.CompareField & MailRule.CompareFieldType.To) > 0) {
							foreach(Recipient rep in msg.To) {
								targets.Add(rep.Name);
								targets.Add(rep.Address);
							}
						}
						else if((rule.CompareField & MailRule.CompareFieldType.Cc) > 0) {
							foreach(Recipient rep in msg.Cc) {
								targets.Add(rep.Name);
								targets.Add(rep.Address);
							}
						}
						else if((rule.CompareField & MailRule.CompareFieldType.Subject) > 0) {
							targets.Add(msg.Subject);
						}
						else if((rule.CompareField & MailRule.CompareFieldType.Body) > 0) {
							// The HTML body is used when it is non-empty, otherwise the text body.
							// If both are empty there are no targets and the rule cannot match.
							if(msg.HtmlBody.Length > 0) {
								targets.Add(msg.HtmlBody);
							}
							else if(msg.TextBody.Length > 0) {
								targets.Add(msg.TextBody);
							}
						}
						else if((rule.CompareField & MailRule.CompareFieldType.Attach) > 0) {
							foreach(Attachment atmt in msg.Attachments) {
								targets.Add(atmt.FileName);
							}
						}

						// When the target list is empty this loop never runs, so even NotContain
						// cannot match.
						foreach(string trg in targets) {
							switch(rule.Operator) {
								case MailRule.OperatorType.Contain:
									if(trg.IndexOf(rule.Keyword, StringComparison.OrdinalIgnoreCase) != -1) {
										matched = true;
									}
									break;
								case MailRule.OperatorType.NotContain:
									if(targets.TrueForAll(delegate(string t) { return t.IndexOf(rule.Keyword, StringComparison.OrdinalIgnoreCase) == -1; })) {
										matched = true;
									}
									break;
								case MailRule.OperatorType.ContainOneWord:
									// The keyword is split on single spaces, and empty pieces from
									// repeated spaces are skipped. The break leaves only this
									// inner loop.
									foreach(string kw in rule.Keyword.Split(' ')) {
										if(kw.Length > 0 && trg.IndexOf(kw, StringComparison.OrdinalIgnoreCase) != -1) {
											matched = true;
											break;
										}
									}

									break;
								case MailRule.OperatorType.StartWith:
									if(trg.StartsWith(rule.Keyword, StringComparison.OrdinalIgnoreCase)) {
										matched = true;
									}
									break;
								case MailRule.OperatorType.EndWith:
									if(trg.EndsWith(rule.Keyword, StringComparison.OrdinalIgnoreCase)) {
										matched = true;
									}
									break;
								case MailRule.OperatorType.Equal:
									if(string.Compare(trg, rule.Keyword, StringComparison.OrdinalIgnoreCase) == 0) {
										matched = true;
									}
									break;
								case MailRule.OperatorType.RegEx:
									// An invalid pattern throws in the Regex constructor and is
									// swallowed, so the rule simply does not match.
									try {
										Regex regEx = new Regex(rule.Keyword, RegexOptions.IgnoreCase);
										if(regEx.Match(trg).Success) {
											matched = true;
										}
									}
									catch {
									}
									break;
							}

							if(matched) {
								// ActionParam must be a GUID string. Otherwise the constructor
								// throws, the outer catch swallows it, folderId stays Empty, and
								// the sent box is used.
								folderId = new Guid(rule.ActionParam);
								break;
							}
						}
						// Stops at the first matching rule; later rules are never tested.
						if(matched) {
							break;
						}
					}

				}
				catch {
				}
			}

			// A rule that points to a folder which no longer exists falls back to the sent-box
			// root.
			if(folderId == Guid.Empty || !ExistFolder(folderId)) {
				folderId = MailboxFolder.GetRootFolderID(duId, Mailbox.SENTBOX);
			}

			return folderId;
		}

		private bool ExistFolder(Guid folderId) {
			bool result = false;
			using(SqlConnection conn = new SqlConnection(GlobalConfig.ConnString)) {
				// True when the lookup returns at least one row.
				result = Mcsp.McMailboxFolderSelectById(conn, folderId).Tables[0].Rows.Count > 0;
			}
			return result;
		}
	}
}
