/*
 * A FileStream subclass, constructible only by derived types, that opens the given path or creates
 * the file if it is absent.
 */
using System.IO;

namespace ObveTra
{
    public class ObsalinSessionStore : FileStream
    {
        protected ObsalinSessionStore(string path) : base(path, FileMode.OpenOrCreate)
        {
        }
    }
}
