namespace Dratalix.Util.Repository
{
    /// <summary>
    /// Хранилище, в каталоге которого лежат файлы таблиц (реализуется SimSearchReal)
    /// </summary>
    public interface IRepository
    {
        /// <summary>
        /// Каталог файлов таблиц
        /// </summary>
        string BaseDir { get; }
    }
}
