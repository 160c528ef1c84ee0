using System;

namespace Dratalix.Npa.Documentory
{
    /// <summary>
    /// Ответ хранилища на загрузку документа
    /// </summary>
    public class LoadingResult
    {
        public void Deserialize(byte[] dat)
        {
            throw new NotImplementedException();
        }
    }
}
