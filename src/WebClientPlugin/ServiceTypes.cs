using System;
using System.Collections;
using System.Text.RegularExpressions;
using System.Threading;

namespace WebClientPlugin
{
    enum EDbModuleExistsResult
    {
        Exists,
        NotExists,
        ErrorQuery
    }

    /// <summary>How a web request ended (Service.internal_MakeWebRequest).</summary>
    enum EWebResult
    {
        Success,
        /// <summary>No result came in time.</summary>
        TimeoutEvent,
        /// <summary>The request itself timed out.</summary>
        HttpTimeout,
        /// <summary>An HTTP error status came back (WaitObject.ResponseErrorCode).</summary>
        HttpError,
        /// <summary>Any other failure, e.g. a refused connection.</summary>
        HttpUndefined
    }

    /// <summary>Waits for a CWebRequest's result.</summary>
    class WaitObject
    {
        public readonly ManualResetEvent Done = new ManualResetEvent(false);
        public Hashtable Result;
        public int ResponseErrorCode;
        public string ResponseContent = "";

        public void OnResult(Hashtable result)
        {
            Result = result;
            Done.Set();
        }
    }

    /// <summary>A row of WO_InstalledModules; dbuserpass in clear.</summary>
    class CModuleData
    {
        public string code = "";
        public string name = "";
        public string descr = "";
        public string version = "";
        public string appversion = "";
        public DateTime dtcreation;
        public string dbname = "";
        public string dbuserlogin = "";
        public string dbuserpass = "";
        public string dblastupdatefile = "";
        public string wwwrelativepath = "";
        public string manifest = "";
    }

    class CPolicyPrivilege
    {
        public Guid id;
        public string code = "";
        public string name = "";
        public string knot = "";
        public int levelNesting;
        public bool isPolicyModify;
    }

    /// <summary>
    /// A version such as 1.2.3 or 1.2.3-beta.1 (+build ignored); missing minor and patch parts
    /// count as 0. Throws on a bad version.
    /// </summary>
    class SemanticVersion : IComparable<SemanticVersion>
    {
        static readonly Regex m_Format = new Regex(@"^\s*v?(\d+)(?:\.(\d+))?(?:\.(\d+))?(?:-([0-9A-Za-z.-]+))?(?:\+[0-9A-Za-z.-]+)?\s*$");

        readonly long[] m_Numbers = new long[3];
        readonly string[] m_PreRelease;

        public SemanticVersion(string version)
        {
            Match match = m_Format.Match(version ?? "");
            if (!match.Success) throw new FormatException(string.Format("invalid version '{0}'", version));
            for (int i = 0; i < 3; i++)
                m_Numbers[i] = match.Groups[i + 1].Success ? long.Parse(match.Groups[i + 1].Value) : 0;
            m_PreRelease = match.Groups[4].Success ? match.Groups[4].Value.Split('.') : new string[0];
        }

        /// <summary>-1, 0 or 1.</summary>
        public int CompareTo(SemanticVersion other)
        {
            for (int i = 0; i < 3; i++)
                if (m_Numbers[i] != other.m_Numbers[i]) return m_Numbers[i] < other.m_Numbers[i] ? -1 : 1;
            // A pre-release is lower than the release itself.
            if (m_PreRelease.Length == 0 || other.m_PreRelease.Length == 0)
                return Math.Sign(other.m_PreRelease.Length - m_PreRelease.Length);
            for (int i = 0; i < m_PreRelease.Length && i < other.m_PreRelease.Length; i++)
            {
                long a, b;
                bool aNumber = long.TryParse(m_PreRelease[i], out a);
                bool bNumber = long.TryParse(other.m_PreRelease[i], out b);
                int result;
                if (aNumber && bNumber) result = a.CompareTo(b);
                else if (aNumber || bNumber) result = aNumber ? -1 : 1;
                else result = string.CompareOrdinal(m_PreRelease[i], other.m_PreRelease[i]);
                if (result != 0) return Math.Sign(result);
            }
            return Math.Sign(m_PreRelease.Length - other.m_PreRelease.Length);
        }
    }
}
