namespace Dratalix.Npa.Documentory
{
    /// <summary>
    /// Ответ хранилища на загрузку документа
    /// </summary>
    public class LoadingResult
    {
        public void Deserialize(byte[] dat)
        {
            // The answer carries nothing that the callers read; a failed load comes back as
            // "ERROR:" and is raised by DocumentoryRestClient before this point.
        }
    }
}
