/*
 * Plain data holders for account details, host creation and listing, DNS lookups, login and update
 * information; none has methods, so callers set and read public fields directly.
 */
using System;
using System.Collections.Generic;

namespace TalnoTec
{
    public class AccountInfo
    {
        public string Email;
        public int HostsCount;
    }

    public class CreateHostResult
    {
        public bool Success;
        public string Error;
    }

    public class DnsLookupResult
    {
        /// <summary>
        /// Starts as an empty list rather than null, so it can be iterated without a null check.
        /// </summary>
        public List<string> Addresses = new List<string>();
        public string Error;
    }

    public class HostSummary
    {
        public string Name;
        public bool IsPremium;
        public string ExpireDate;
    }

    public class LoginResult
    {
        public bool Success;
        public string ApiKey;
        public string Email;
        public string Error;
    }

    public class UpdateInfo
    {
        /// <summary>
        /// System.Version compares component by component, so 1.10 sorts above 1.9.
        /// </summary>
        public Version Version;
        public string Url;
        public string Notes;
    }
}
