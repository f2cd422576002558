/*
 * Puts a string's ASCII bytes into a zero-filled array of fixed length, keeping at most length
 * minus one, so "abc" at length 3 gives a, b, 0.
 */
using System.Text;

namespace RalvoVex.ISAPI
{
    class IsapiUtils
    {
        public static byte[] GetFixedLengthCString(string s, int length)
        {
            var r = new byte[length];

            var b = Encoding.ASCII.GetBytes(s);

            for (int i = 0; i < length; i++)
            {
                r[i] = (i < b.Length) && (i < length - 1)
                    ? b[i]
                    : (byte)0;
            }

            return r;
        }
    }
}
