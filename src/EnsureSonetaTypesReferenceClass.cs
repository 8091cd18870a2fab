/*
 * Keeps a static private FromTo instance, a use of a Soneta.Types type.
 */
using Soneta.Types;

namespace ocrExt
{
    public static class EnsureSonetaTypesReferenceClass
    {
        private static readonly FromTo EnsureSonetaTypesReferenceVariable = new FromTo();
    }
}
