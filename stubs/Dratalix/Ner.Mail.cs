// Stand-in for the text-analysis engine that 003_Dratalix is built on (Dratalix.Ner.Mail: e-mail texts); not rebuilt here.
// Only the members that 003 and 007 call. The analyzer finds nothing (its
// Initialize registers nothing) and the helpers answer "nothing found".
using System;

namespace Dratalix.Ner.Mail.Internal
{
    public static class MailLine
    {
        /// <summary>
        /// The token starts a service line of a letter ("From:", "Subject:" ...)
        /// </summary>
        public static bool IsKeyword(Token t) => false;
    }
}
