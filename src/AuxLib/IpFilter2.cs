/*
 * Blocks listed IPv4 addresses like IpFilter, but stores each entry as a numeric interval in an
 * interval tree, so a lookup asks whether any interval covers the address. Entries are separated
 * by semicolons and may be a single address, "address/prefix" or "start~end". Its MaskOf also
 * serves IpFilter.
 */
using System;
using System.Linq;
using System.Net;
using TORVINIA.MailCarrier.AuxLib.IntervalTree;

namespace TORVINIA.MailCarrier.AuxLib
{
    public class IpFilter2
    {
        private class FilterItem
        {
            public FilterItem(UInt32 ip, UInt32 mask)
            {
                IP = ip;
                Mask = mask;
                Start = ip & mask;
                End = ip | (~mask);
            }
            public UInt32 IP { get; set; }
            public UInt32 Mask { get; set; }
            public UInt32 Start { get; set; }
            public UInt32 End { get; set; }
        }

        private IntervalTree <UInt32, FilterItem> _filters = new IntervalTree<UInt32, FilterItem>();
 
        public IpFilter2(String ipList)
        {
            Load(ipList);
        }

        public Boolean Pass(String ip)
        {
            // Reversing the network-order bytes makes the number grow with the address on
            // little-endian hosts, so it compares correctly against the interval bounds; the
            // address passes when Query finds no interval for it.
            UInt32 num = BitConverter.ToUInt32(IPAddress.Parse(ip).GetAddressBytes().Reverse().ToArray(), 0);
            return _filters.Query(num).Count() == 0;
        }

        private void Load(String ipList)
        {
            var ipRows = ipList.Split(';');
            foreach (var ip in ipRows)
            {
                String ip2 = ip.Trim();
                if (ip2.Length == 0) continue;
                // A slash or tilde at position 0 fails the > 0 test, so that entry goes to AddIp,
                // fails to parse and is dropped.
                if (ip2.IndexOf('/') > 0)
                {
                    var addr = ip2.Split(new Char[] { '/' });
                    if (addr.Length == 2)
                    {
                        AddIp(addr[0].Trim(), MaskOf(addr[1].Trim()));
                    }
                }
                else if (ip2.IndexOf('~') > 0)
                {
                    var addr = ip2.Split('~');
                    if (addr.Length == 2)
                    {
                        AddIpRange(addr[0].Trim(), addr[1].Trim());
                    }
                }
                else
                {
                    AddIp(ip2);
                }
            }
        }

        /// <summary>
        /// The dotted mask of a prefix length ("24" gives "255.255.255.0"); a dotted mask comes back as it is.
        /// </summary>
        internal static String MaskOf(String mask)
        {
            // bits 0 is handled apart because C# takes a 32-bit shift count modulo 32, so shifting
            // by 32 would leave all ones instead of zero. Example: "20" gives 0xFFFFF000, shown as
            // 255.255.240.0. Text that is not an integer from 0 to 32 is returned unchanged.
            Int32 bits;
            if (Int32.TryParse(mask, out bits) && bits >= 0 && bits <= 32)
            {
                UInt32 m = bits == 0 ? 0 : UInt32.MaxValue << (32 - bits);
                mask = new IPAddress(BitConverter.GetBytes(m).Reverse().ToArray()).ToString();
            }
            return mask;
        }

        public void AddIp(String ip)
        {
            AddIp(ip, "255.255.255.255");
        }

        public void AddIp(String ip, String mask)
        {
            try
            {
                UInt32 ipNum = BitConverter.ToUInt32(IPAddress.Parse(ip).GetAddressBytes().Reverse().ToArray(), 0);
                UInt32 maskNum = BitConverter.ToUInt32(IPAddress.Parse(mask).GetAddressBytes().Reverse().ToArray(), 0);
                var item = new FilterItem(ipNum, maskNum);
                _filters.Add(item.Start, item.End, item);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Both ends become the interval bounds; a start above the end is ignored, and unparsable
        /// input is dropped by the catch.
        /// </summary>
        public void AddIpRange(String ipStart, String ipEnd)
        {
            try
            {
                UInt32 ipStartNum = BitConverter.ToUInt32(IPAddress.Parse(ipStart).GetAddressBytes().Reverse().ToArray(), 0);
                UInt32 ipEndNum = BitConverter.ToUInt32(IPAddress.Parse(ipEnd).GetAddressBytes().Reverse().ToArray(), 0);

                if (ipStartNum <= ipEndNum)
                {
                    var item = new FilterItem(ipStartNum, ipEndNum);
                    _filters.Add(ipStartNum, ipEndNum, item);
                }
            }
            catch
            {
            }
        }
    }
}
