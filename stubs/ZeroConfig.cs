// Stand-in for the SDK's zero-configuration part (BELROREL.DICOMSDK.ZeroConfig): a viewer node's
// settings and the bus message encoder.
using System.Collections.Generic;
using System.Linq;

namespace BELROREL.DICOMSDK.ZeroConfig
{
    public enum CompressType { LEL, CR, JPEG }

    public class FlyViewerNode
    {
        /// <summary>Index 1..10: the JPEG value of each compression level, 10 x level.</summary>
        public static int[] PosToRatio = Enumerable.Range(0, 11).Select(level => 10 * level).ToArray();

        public string IPAddress { get; set; }
        public bool AccessCode { get; set; }
        public string AccessPassword { get; set; }
        public CompressType CompressType { get; set; }
        public int CompressRatio { get; set; }
        public string BUSID { get; set; }
        public string ApplicationID { get; set; }
    }

    public static class ServiceBusMessage
    {
        public class FastMessageEncoder
        {
            private readonly List<string> _keys = new List<string>();
            private readonly Dictionary<string, string> _values = new Dictionary<string, string>();

            public string this[string key]
            {
                get => _values.TryGetValue(key, out string value) ? value : null;
                set
                {
                    if (!_values.ContainsKey(key)) _keys.Add(key);
                    _values[key] = value;
                }
            }

            /// <summary>One Key=Value line a key, in the order first set.</summary>
            public override string ToString() => string.Concat(_keys.Select(key => key + "=" + _values[key] + "\n"));
        }
    }
}
