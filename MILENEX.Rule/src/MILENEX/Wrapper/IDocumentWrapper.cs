using System.ComponentModel;
using MILENEX.Rule;

namespace MILENEX.Wrapper
{
    public interface IDocumentWrapper
    {
        string Id { get;  }

        IDocument CreateDocument(ProgressChangedEventHandler progress = null);

        /// <summary>
        /// The int result and the use of progress are not specified here.
        /// </summary>
        int EmbedAnnotations(ISourceOfAnalysis sofa,
            ProgressChangedEventHandler progress = null);


        /// <summary>
        /// Прекратить высчитывать решения
        /// (остаются в том состоянии, в каком остановились)
        /// </summary>
        void Break();

        /// <summary>
        /// Сохранить документ в потоке
        /// </summary>
        byte[] Save();

        /// <summary>
        /// true = поддерживает сохранение
        /// </summary>
        bool SupportSave { get; }
    }
}
