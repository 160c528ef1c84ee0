namespace Dratalix.Npa.Constructor
{
    /// <summary>
    /// Тип шаблона результата: A0 - только текст НПА, A1 - с приложением 1, A2 - с приложениями 1 и 2
    /// </summary>
    public enum TemplateType
    {
        Undefined,
        A0,
        A1,
        A2,
    }
}
