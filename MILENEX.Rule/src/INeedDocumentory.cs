/*
 * Lets an object be given, or asked for, a Documentory value through one property.
 */
namespace MILENEX.Rule
{
    public interface INeedDocumentory
    {
        object Documentory { get; set; }
    }
}
