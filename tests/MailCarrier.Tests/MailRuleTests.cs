/*
 * Tests received and sent mail rules on a user whose rules are inserted directly through the Mcsp
 * insert procedures. After each edit, move or removal, Order rereads the list through DomainUser
 * and checks in the rule table that the sequence numbers are exactly 1..n, so any gap or duplicate
 * fails the test. Received rules are counted in McUserFilter and sent rules in McUserFilter2. The
 * list is reread before every move because indices refer to the current order.
 */
using System;
using System.Data.SqlClient;
using System.Linq;
using TORVINIA.MailCarrier.StgBase;
using TORVINIA.MailCarrier.WebSDK;
using TORVINIA.MailCarrier.WebSDK.User;
using Xunit;

namespace TORVINIA.MailCarrier.Tests
{
	/// <summary>Mail rules for received and sent mail (WebSDK.User.MailRule) and their sequence.</summary>
	public class MailRuleTests
	{
		[Theory]
		[InlineData(MailRule.RuleType.Received)]
		[InlineData(MailRule.RuleType.Sent)]
		public void RulesAreUpdatedMovedAndRemoved(MailRule.RuleType type)
		{
			// Rules a, b and c get sequences 1, 2 and 3, so index 1 is b.
			Guid userId = CreateUserWithRules(type, "a", "b", "c");
			DomainUser user = new DomainUser(userId);

			MailRule rule = new MailRule(user.GetMailRuleList(type)[1].ID, type);
			Assert.Equal("b", rule.Name);
			rule.Name = "boss";
			rule.Apply = false;
			rule.CompareField = MailRule.CompareFieldType.From | MailRule.CompareFieldType.Cc;
			rule.Keyword = "boss@example.org";
			rule.Operator = MailRule.OperatorType.Equal;
			rule.ActionParam = "folder-2";
			rule.Update();
			MailRule stored = user.GetMailRuleList(type)[1];
			Assert.Equal("boss", stored.Name);
			Assert.False(stored.Apply);
			Assert.Equal(MailRule.CompareFieldType.From | MailRule.CompareFieldType.Cc, stored.CompareField);
			Assert.Equal("boss@example.org", stored.Keyword);
			Assert.Equal(MailRule.OperatorType.Equal, stored.Operator);
			// The action is not set above and stays Move, while ActionParam changes.
			Assert.Equal(MailRule.ActionType.Move, stored.Action);
			Assert.Equal("folder-2", stored.ActionParam);

			// Trace: a,boss,c → c to top gives c,a,boss → c to bottom gives a,boss,c → a down
			// gives boss,a,c → c up gives boss,c,a.
			user.GetMailRuleList(type)[2].MoveTop(userId);
			Assert.Equal("c,a,boss", Order(user, type));
			user.GetMailRuleList(type)[0].MoveBottom(userId);
			Assert.Equal("a,boss,c", Order(user, type));
			user.GetMailRuleList(type)[0].MoveDown(userId);
			Assert.Equal("boss,a,c", Order(user, type));
			user.GetMailRuleList(type)[2].MoveUp(userId);
			Assert.Equal("boss,c,a", Order(user, type));

			// Removing boss leaves c,a, which Order expects to be renumbered to 1 and 2.
			user.GetMailRuleList(type)[0].Remove(userId);
			Assert.Equal("c,a", Order(user, type));
		}

		[Fact]
		public void MovesPastEitherEndChangeNothingAndRemovalClosesTheGap()
		{
			Guid userId = CreateUserWithRules(MailRule.RuleType.Received, "a", "b", "c", "d");
			DomainUser user = new DomainUser(userId);

			// MoveUp on the first rule and MoveDown on the last leave the order unchanged.
			user.GetMailRuleList(MailRule.RuleType.Received)[0].MoveUp(userId);
			user.GetMailRuleList(MailRule.RuleType.Received)[3].MoveDown(userId);
			Assert.Equal("a,b,c,d", Order(user, MailRule.RuleType.Received));

			// After b is removed the list is a,c,d, so index 2 is d, which moves to the top.
			user.GetMailRuleList(MailRule.RuleType.Received)[1].Remove(userId);
			user.GetMailRuleList(MailRule.RuleType.Received)[2].MoveTop(userId);
			Assert.Equal("d,a,c", Order(user, MailRule.RuleType.Received));
			// Received rules never show up in the user's sent-rule list.
			Assert.Equal(0, Order(new DomainUser(userId), MailRule.RuleType.Sent).Length);
		}

		/// <summary>The rule names in their sequence, after checking that the sequence is 1..n.</summary>
		static string Order(DomainUser user, MailRule.RuleType type)
		{
			MailRule[] rules = user.GetMailRuleList(type);
			string table = type == MailRule.RuleType.Received ? "McUserFilter" : "McUserFilter2";
			// COUNT(DISTINCT) over 1..n equals n only when every position appears once: for 3
			// rules, 1,2,3 counts 3, while 1,2,4 or 1,1,2 count 2.
			Assert.Equal(rules.Length, TestData.Scalar("SELECT COUNT(DISTINCT uf_sequence) FROM dbo." + table +
				" WHERE du_id = @p0 AND uf_sequence BETWEEN 1 AND @p1", user.DomainUserID, rules.Length));
			return string.Join(",", rules.Select(r => r.Name));
		}

		/// <summary>No SDK call creates a rule: the wrappers' own insert procedures do.</summary>
		static Guid CreateUserWithRules(MailRule.RuleType type, params string[] names)
		{
			Guid userId = TestData.CreateUser(TestData.CreateDomain(), "nina");
			using (SqlConnection conn = new SqlConnection(GlobalConfig.ConnString))
			{
				conn.Open();
				// Sequences start at 1 in the order of names, and each rule matches its own name
				// in Subject and moves to folder-1.
				for (int i = 0; i < names.Length; i++)
				{
					if (type == MailRule.RuleType.Received)
						Mcsp.McUserFilterInsert(conn, null, userId, names[i], 1, (int)MailRule.CompareFieldType.Subject, names[i], (int)MailRule.OperatorType.Contain, (int)MailRule.ActionType.Move, "folder-1", i + 1);
					else
						Mcsp.McUserFilter2Insert(conn, null, userId, names[i], 1, (int)MailRule.CompareFieldType.Subject, names[i], (int)MailRule.OperatorType.Contain, (int)MailRule.ActionType.Move, "folder-1", i + 1);
				}
			}
			return userId;
		}
	}
}
