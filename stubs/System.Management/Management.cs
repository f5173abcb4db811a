// Stand-in for WMI (System.Management) where Windows is not: only what the engine's VssHelper
// (Telmetra.Backup/src/ShadowCopy.cs) calls, the Create method of Win32_ShadowCopy and the query of the copies.
// It makes no snapshot. Create records a copy of the volume in this process, and the query
// lists the recorded copies with DeviceObject naming the volume itself, so the engine reads the
// live files. Any other class, method or query throws a ManagementException.
using System;
using System.Collections;
using System.Collections.Generic;

namespace System.Management
{
    public class ManagementException : SystemException
    {
        public ManagementException(string message)
            : base(message)
        {
        }
    }

    public class InvokeMethodOptions
    {
    }

    /// <summary>
    /// A WMI object or a method's parameters: named values.
    /// </summary>
    public class ManagementBaseObject
    {
        readonly Dictionary<string, object> m_Properties = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        public object this[string propertyName]
        {
            get
            {
                object value;
                if (!m_Properties.TryGetValue(propertyName, out value))
                    throw new ManagementException("Not found: " + propertyName);
                return value;
            }
            set { m_Properties[propertyName] = value; }
        }
    }

    public class ManagementClass
    {
        const string ShadowCopyClass = "Win32_ShadowCopy";

        /// <summary>
        /// The shadow copies made in this process.
        /// </summary>
        internal static readonly List<ManagementBaseObject> s_ShadowCopies = new List<ManagementBaseObject>();

        public ManagementClass(string path)
        {
            if (!string.Equals(path, ShadowCopyClass, StringComparison.OrdinalIgnoreCase))
                throw new ManagementException("Invalid class: " + path);
        }

        public ManagementBaseObject GetMethodParameters(string methodName)
        {
            CheckMethod(methodName);
            var inParams = new ManagementBaseObject();
            inParams["Volume"] = null;
            inParams["Context"] = "ClientAccessible";
            return inParams;
        }

        /// <summary>
        /// Create answers 0 and the new copy's ID; a copy without a volume is refused with 5, the
        /// code of an invalid parameter.
        /// </summary>
        public ManagementBaseObject InvokeMethod(string methodName, ManagementBaseObject inParameters, InvokeMethodOptions options)
        {
            CheckMethod(methodName);
            var outParams = new ManagementBaseObject();
            string volume = inParameters["Volume"] as string;
            if (string.IsNullOrEmpty(volume))
            {
                outParams["ReturnValue"] = 5u;
                return outParams;
            }

            var copy = new ManagementBaseObject();
            copy["ID"] = Guid.NewGuid().ToString("B").ToUpperInvariant();
            copy["SetID"] = Guid.NewGuid().ToString("B").ToUpperInvariant();
            copy["VolumeName"] = volume;
            copy["DeviceObject"] = volume;
            lock (s_ShadowCopies)
                s_ShadowCopies.Add(copy);

            outParams["ReturnValue"] = 0u;
            outParams["ShadowID"] = copy["ID"];
            return outParams;
        }

        static void CheckMethod(string methodName)
        {
            if (methodName != "Create")
                throw new ManagementException("Invalid method: " + methodName);
        }
    }

    public class ManagementObjectSearcher
    {
        readonly string m_Query;

        public ManagementObjectSearcher(string queryString)
        {
            m_Query = queryString;
        }

        public ManagementObjectCollection Get()
        {
            string[] words = m_Query.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (words.Length != 4 || !string.Equals(words[0], "SELECT", StringComparison.OrdinalIgnoreCase) || words[1] != "*" ||
                !string.Equals(words[2], "FROM", StringComparison.OrdinalIgnoreCase) ||
                !string.Equals(words[3], "Win32_ShadowCopy", StringComparison.OrdinalIgnoreCase))
                throw new ManagementException("Invalid query: " + m_Query);

            lock (ManagementClass.s_ShadowCopies)
                return new ManagementObjectCollection(new List<ManagementBaseObject>(ManagementClass.s_ShadowCopies));
        }
    }

    public class ManagementObjectCollection : IEnumerable
    {
        readonly List<ManagementBaseObject> m_Objects;

        internal ManagementObjectCollection(List<ManagementBaseObject> objects)
        {
            m_Objects = objects;
        }

        public ManagementObjectEnumerator GetEnumerator()
        {
            return new ManagementObjectEnumerator(m_Objects.GetEnumerator());
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        public class ManagementObjectEnumerator : IEnumerator
        {
            List<ManagementBaseObject>.Enumerator m_Enumerator;

            internal ManagementObjectEnumerator(List<ManagementBaseObject>.Enumerator enumerator)
            {
                m_Enumerator = enumerator;
            }

            public ManagementBaseObject Current
            {
                get { return m_Enumerator.Current; }
            }

            object IEnumerator.Current
            {
                get { return Current; }
            }

            public bool MoveNext()
            {
                return m_Enumerator.MoveNext();
            }

            public void Reset()
            {
                throw new NotSupportedException();
            }
        }
    }
}
