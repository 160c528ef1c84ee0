using Loader.Jobs;

namespace Loader
{
    /// <summary>
    /// GeneratePlainText &lt;FileID&gt;: stores the plain text of FilePath/&lt;File.FileName&gt; in File.Data.
    /// </summary>
    public class DocumentTask : DocumentAction
    {
        public override void GenaratePlaintext(string[] args)
        {
            DocumentManager.GeneratePlainText(Program.ArgId(args, 1));
        }
    }
}
