// Stand-in for the host program's API (Siemens.Engineering), written from the project's own callers.
// The fingerprint service of PLC objects: one fingerprint for the object and one for each content part.
using System.Collections.Generic;
using System.Linq;
using Siemens.Engineering.FingerprintData;

namespace Siemens.Engineering.SW
{
    public sealed class FingerprintProvider
    {
        private readonly EngineeringObject _owner;

        internal FingerprintProvider(EngineeringObject owner)
        {
            _owner = owner;
        }

        public IList<Fingerprint> GetFingerprints()
        {
            return Fingerprints.Of(_owner).Select(pair => new Fingerprint(pair.Key, pair.Value)).ToList();
        }
    }

    public sealed class Fingerprint
    {
        internal Fingerprint(string id, string value)
        {
            Id = id;
            Value = value;
        }

        public string Id { get; }

        public string Value { get; }
    }
}
