namespace Dratalix.Npa.Documentory
{
    /// <summary>
    /// Хранилище правовых предложений (реализуется DocumentoryRestClient)
    /// </summary>
    public interface ILawStorage
    {
    }
}
