/*
 * Blocks listed IPv4 addresses: Pass returns false when the address matches any entry under that
 * entry's mask, and true otherwise. The list is parsed once in the constructor from
 * semicolon-separated entries, each a single address or "address/prefix", with the prefix
 * converted by IpFilter2.MaskOf.
 */
using System;
using System.Collections.Generic;
using System.Net;

namespace TORVINIA.MailCarrier.AuxLib
{
    public class IpFilter
    {
        private class FilterItem
        {
            public FilterItem(Int32 ip, Int32 mask)
            {
                IP = ip;
                Mask = mask;
            }
            public Int32 IP { get; set; }
            public Int32 Mask { get; set; }
        }

        private List<FilterItem> _filters = new List<FilterItem>();
 
        public IpFilter(String ipList)
        {
            Load(ipList);
        }

        public Boolean Pass(String ip)
        {
            Boolean pass = true;
            IPAddress address = IPAddress.Parse(ip);
            if (address.IsIPv4MappedToIPv6) address = address.MapToIPv4();
            // Address and entries are converted the same way from network-order bytes, so the
            // masked comparison holds whatever order BitConverter reads them in; an IPv4-mapped
            // IPv6 address is first turned into plain IPv4.
            Int32 num = BitConverter.ToInt32(address.GetAddressBytes(), 0);
            foreach (var item in _filters)
            {
                if ((num & item.Mask) == (item.IP & item.Mask))
                {
                    pass = false;
                    break;
                }
            }
            return pass;
        }

        private void Load(String ipList)
        {
            var list = ipList.Split(new Char[] { ';' });
            foreach (var item in list)
            {
                String item2 = item.Trim();
                if (item2.Length == 0) continue;
                // A slash at position 0 fails the > 0 test, so the entry goes to AddIp, fails to
                // parse and is dropped.
                if (item2.IndexOf('/') > 0)
                {
                    var addr = item2.Split(new Char[] { '/' });
                    if (addr.Length == 2)
                    {
                        AddIp(addr[0].Trim(), IpFilter2.MaskOf(addr[1].Trim()));
                    }
                }
                else
                {
                    AddIp(item2);
                }
            }
        }

        private void AddIp(String ip)
        {
            AddIp(ip, "255.255.255.255");
        }

        /// <summary>
        /// An entry whose address or mask fails to parse is dropped by the empty catch.
        /// </summary>
        private void AddIp(String ip, String mask)
        {
            try
            {
                Int32 ipNum = BitConverter.ToInt32(IPAddress.Parse(ip).GetAddressBytes(), 0);
                Int32 maskNum = BitConverter.ToInt32(IPAddress.Parse(mask).GetAddressBytes(), 0);
                _filters.Add(new FilterItem(ipNum, maskNum));
            }
            catch
            {
            }
        }
    }
}
