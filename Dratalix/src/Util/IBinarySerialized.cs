namespace Dratalix.Util
{
    /// <summary>
    /// Объект с двоичной сериализацией (Serialize / Deserialize, см. DocumentFile)
    /// </summary>
    public interface IBinarySerialized
    {
    }
}
