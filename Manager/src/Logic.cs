/*
 * Runs Loader command lines taken from a RabbitMQ queue, each as a child process. Starting sets
 * off a background task that tries to connect every 5 seconds until it connects or stoped is
 * called. It then opens a channel with a prefetch of one and hands each delivery to Run. Run
 * starts the executable at LoaderPath with the message body as its arguments, copies its output
 * into the log, waits for it to exit and then acknowledges the message. _logger must be assigned
 * before Starting, since Starting, the task and Run all log through it.
 */
using System;
using System.Diagnostics;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using RabbitMQ.Client;
using RabbitMQ.Client.Events;
using RabbitMQ.Client.Exceptions;

namespace Manager
{
    /// <summary>
    /// Takes Loader tasks from the RabbitMQ queue: each message body is a Loader command line, run
    /// as the Loader program; the message is acknowledged once the Loader has exited.
    /// </summary>
    public class Logic
    {
        public ILogger _logger;

        /// <summary>
        /// Cancelled only by stoped; it ends the retry loop and cuts a pending 5-second pause
        /// short.
        /// </summary>
        private readonly CancellationTokenSource stopping = new CancellationTokenSource();
        private Task connecting;
        private IConnection connection;
        private IModel channel;
        private string consumerTag;

        /// <summary>
        /// Connects in the background, retrying while the broker is unreachable, so the service
        /// start does not wait for the broker.
        /// </summary>
        public void Starting()
        {
            var factory = new ConnectionFactory { Uri = new Uri(Program.Configuration["RabbitUri"]) };
            var queue = Program.Configuration["LoaderQueue"];
            connecting = Task.Run(() =>
            {
                try
                {
                    // Only BrokerUnreachableException is retried; any other connection error
                    // leaves the loop through the outer handler, which logs it and gives up.
                    while (connection == null && !stopping.IsCancellationRequested)
                    {
                        try
                        {
                            connection = factory.CreateConnection();
                        }
                        catch (BrokerUnreachableException e)
                        {
                            _logger.LogWarning("RabbitMQ is unreachable, retrying in 5 s: {0}", e.Message);
                            // Waiting on the token's handle instead of sleeping lets stoped end
                            // the pause at once.
                            stopping.Token.WaitHandle.WaitOne(TimeSpan.FromSeconds(5));
                        }
                    }
                    // No connection here means a stop was requested, so no channel or consumer is
                    // created.
                    if (connection == null)
                        return;
                    channel = connection.CreateModel();
                    // With a prefetch count of 1, the broker holds back the next message until Run
                    // has acknowledged the current one.
                    channel.BasicQos(0, 1, false);
                    var consumer = new EventingBasicConsumer(channel);
                    consumer.Received += (sender, e) => Run(e);
                    // Manual acknowledgement: a message that Run has not acknowledged goes back to
                    // the queue when the channel closes.
                    consumerTag = channel.BasicConsume(queue, false, consumer);
                    _logger.LogInformation("Consuming {0}", queue);
                }
                catch (Exception e)
                {
                    _logger.LogError(e, "Cannot consume {0}", queue);
                }
            });
            _logger.LogInformation("Logic started");
        }

        /// <summary>
        /// Runs one task; its output and exit code are logged before the message is acknowledged.
        /// </summary>
        private void Run(BasicDeliverEventArgs e)
        {
            // The whole body becomes the argument string, so it is passed to the Loader unchanged.
            var arguments = Encoding.UTF8.GetString(e.Body.Span);
            _logger.LogInformation("Loader {0}", arguments);
            try
            {
                var info = new ProcessStartInfo(Program.GetPath("LoaderPath"), arguments)
                {
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true
                };
                using (var process = new Process { StartInfo = info })
                {
                    // Null Data marks the end of the stream and is not logged.
                    process.OutputDataReceived += (s, line) => { if (line.Data != null) _logger.LogInformation("{0}", line.Data); };
                    process.ErrorDataReceived += (s, line) => { if (line.Data != null) _logger.LogError("{0}", line.Data); };
                    process.Start();
                    // Both streams are read asynchronously so that the child cannot block on a
                    // full pipe while WaitForExit waits.
                    process.BeginOutputReadLine();
                    process.BeginErrorReadLine();
                    process.WaitForExit();
                    _logger.LogInformation("Loader exited with code {0}", process.ExitCode);
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Loader failed: {0}", arguments);
            }
            // The acknowledgement is sent even after a failed start or a nonzero exit code, so a
            // failed task is not redelivered.
            try
            {
                channel.BasicAck(e.DeliveryTag, false);
            }
            catch (AlreadyClosedException ex)
            {
                _logger.LogWarning("Not acknowledged, the task goes back to the queue: {0}", ex.Message);
            }
        }

        /// <summary>
        /// Closes the consumer and the connection; an unacknowledged task goes back to the queue.
        /// </summary>
        public void stoped()
        {
            stopping.Cancel();
            // Waiting here ensures the connect task has finished writing channel and consumerTag
            // before they are read; connecting is null if Starting never ran.
            connecting?.Wait();
            if (channel != null && channel.IsOpen)
            {
                // consumerTag stays null if BasicConsume threw after the channel was created.
                if (consumerTag != null)
                    channel.BasicCancel(consumerTag);
                channel.Close();
            }
            connection?.Close();
            _logger.LogInformation("Logic stopped");
        }
    }
}
