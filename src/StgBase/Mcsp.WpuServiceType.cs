/*
 * Bit flags naming kinds of service, combined with bitwise OR; None is zero and means no flag is
 * set, and bits 0x08 and 0x80 are left unused.
 */
using System;
using System.Data.SqlClient;

namespace TORVINIA.MailCarrier.StgBase
{
    public partial class Mcsp
    {
        [Flags]
        public enum WpuServiceType
        {
            None = 0x00,
            Mail = 0x01,
            PrivateCalendar = 0x02,
            SharedCalendar = 0x04,
            NewArticle = 0x10,
            ReplyArticle = 0x20,
            Comment = 0x40,
            Approval = 0x100
        }
    }
}
