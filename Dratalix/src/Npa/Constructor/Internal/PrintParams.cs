/*
 * Carries print options: a document plus two flags, both false by default.
 */
using Dratalix.Npa.Doc;

namespace Dratalix.Npa.Constructor.Internal
{
    class PrintParams
    {
        public Document Doc = null;

        public bool OutPubSource = false;

        public bool OutOnlyPureChange = false;
    }
}
