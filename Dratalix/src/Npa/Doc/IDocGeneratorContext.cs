using System;

namespace Dratalix.Npa.Doc
{
    /// <summary>
    /// Контекст генерации документа: сообщения, прогресс и обработка ошибок
    /// (реализуется DocGeneratorContext)
    /// </summary>
    public interface IDocGeneratorContext
    {
        bool ProcessError(Exception ex);
        void OutMessage(string msg);
        bool Progress(int val, int max);
    }
}
