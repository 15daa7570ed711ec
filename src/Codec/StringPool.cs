// Stand-in: the program keeps these strings hidden in a resource that is not in this source.
// Nothing here decodes them or gives their text; every read throws, and the callers report that error.
namespace Codec
{
    using System;

    internal static class StringPool
    {
        internal static string ReadString(int id)
        {
            throw new NotSupportedException("Hidden string " + id + " is not in this source.");
        }
    }
}
