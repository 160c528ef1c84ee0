namespace Dratalix.Npa.Documentory
{
    /// <summary>
    /// Хранилище правовых терминов (реализуется DocumentoryRestClient)
    /// </summary>
    public interface ILawTerminStorage
    {
    }
}
