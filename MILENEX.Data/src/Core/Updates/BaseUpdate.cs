/*
 * Declares a base update type and UpdateProblem, a subclass of it that carries a single Problem in
 * Item.
 */
namespace MILENEX.Data.Core.Updates
{
    using Newtonsoft.Json;
    using Newtonsoft.Json.Serialization;

    public class BaseUpdateType
    {
        public void UpdateDB()
        {
        }

        public void Serialize()
        {
        }
    }


    public class UpdateProblem : BaseUpdateType
    {
        public Problem Item { get; set; }
    }
}
