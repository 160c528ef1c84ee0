/*
 * Holds a RabbitMQ IModel passed to the constructor, kept private, plus a public property bag that
 * starts empty.
 */
using RabbitMQ.Client;
using System.Collections.Generic;

namespace MILENEX.Process.Core
{
    public class Channel
    {
        private IModel Model { get; set; }
        public Dictionary<string, object> Props { get; set; } = new Dictionary<string, object>();

        public Channel(IModel model)
        {
            Model = model;
        }
    }
}
