// Stand-in for the host program's API (Siemens.Engineering), written from the project's own callers.
// Holds small internal helpers of the stand-in: the path of an object in the model, hashes, secure strings.
using System;
using System.Linq;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Cryptography;
using System.Text;

namespace Siemens.Engineering
{
    internal static class ModelPath
    {
        /// <summary>
        /// The path of the object below its project (or below the top of its tree), e.g.
        /// "Devices[PLC_1]/DeviceItems[PLC_1]/Software/Blocks[Main]": child keys, and composition keys
        /// with the item's name (or position when it has none).
        /// </summary>
        internal static string Of(IEngineeringObject item)
        {
            var parts = new List<string>();
            var current = item as EngineeringObject;
            while (current != null && !(current is ProjectBase) && !(current is TiaPortal))
            {
                var parent = current.Parent as EngineeringObject;
                if (parent == null)
                {
                    parts.Add(current.NameValue ?? current.GetType().Name);
                    break;
                }
                var key = parent.Children.FirstOrDefault(child => child.Value == current).Key;
                if (key == null)
                {
                    var composition = parent.Compositions.FirstOrDefault(c => c.Value.Items.Contains(current));
                    key = composition.Key == null
                        ? current.GetType().Name
                        : composition.Key + "[" + (current.NameValue ?? composition.Value.Items.ToList().IndexOf(current).ToString()) + "]";
                }
                parts.Add(key);
                current = parent;
            }
            parts.Reverse();
            return string.Join("/", parts);
        }

        /// <summary>
        /// The object and the engineering content below it, depth first: objects of the hardware, PLC and HMI
        /// namespaces (Siemens.Engineering.HW*, .SW*, .Hmi*); service state such as connection settings or online
        /// snapshots kept as children is left out.
        /// </summary>
        internal static IEnumerable<EngineeringObject> Content(EngineeringObject item)
        {
            yield return item;
            foreach (var below in Parts(item).Where(part => IsContent(part.Value.GetType())).SelectMany(part => Content(part.Value)))
            {
                yield return below;
            }
        }

        /// <summary>The children (by key) and composition items (by "key[name]") of the object, in model order.</summary>
        internal static IEnumerable<KeyValuePair<string, EngineeringObject>> Parts(EngineeringObject item)
        {
            foreach (var child in item.Children)
            {
                yield return child;
            }
            foreach (var composition in item.Compositions)
            {
                var index = 0;
                foreach (var part in composition.Value.Items.ToList())
                {
                    yield return new KeyValuePair<string, EngineeringObject>(composition.Key + "[" + (part.NameValue ?? index.ToString()) + "]", part);
                    index++;
                }
            }
        }

        internal static bool IsContent(Type type)
        {
            var ns = type.Namespace ?? string.Empty;
            return ns.StartsWith("Siemens.Engineering.HW", StringComparison.Ordinal) ||
                   ns.StartsWith("Siemens.Engineering.SW", StringComparison.Ordinal) ||
                   ns.StartsWith("Siemens.Engineering.Hmi", StringComparison.Ordinal);
        }

        /// <summary>Hex text of the SHA-256 hash of the text.</summary>
        internal static string Hash(string text)
        {
            using (var sha = SHA256.Create())
            {
                return string.Concat(sha.ComputeHash(Encoding.UTF8.GetBytes(text ?? string.Empty)).Select(b => b.ToString("x2")));
            }
        }

        /// <summary>A GUID-shaped identifier computed from the text.</summary>
        internal static string Identifier(string text)
        {
            var hash = Hash(text);
            return new Guid(Enumerable.Range(0, 16).Select(i => Convert.ToByte(hash.Substring(i * 2, 2), 16)).ToArray()).ToString();
        }

        internal static string Plain(SecureString secure)
        {
            if (secure == null)
            {
                return string.Empty;
            }
            var pointer = Marshal.SecureStringToGlobalAllocUnicode(secure);
            try
            {
                return Marshal.PtrToStringUni(pointer) ?? string.Empty;
            }
            finally
            {
                Marshal.ZeroFreeGlobalAllocUnicode(pointer);
            }
        }
    }
}
