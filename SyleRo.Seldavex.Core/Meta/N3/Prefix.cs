/*
 * An immutable pair of a prefix value and the namespace URI it stands for, both fixed by the
 * constructor.
 */
namespace SyleRo.Seldavex.Core.Meta.N3
{
    public class Prefix
    {
        private readonly string _uri;
        private readonly string _value;

        public Prefix(string value, string uri)
        {
            _value = value;
            _uri = uri;
        }

        public string Value
        {
            get { return _value; }
        }

        public string Uri
        {
            get { return _uri; }
        }
    }
}
