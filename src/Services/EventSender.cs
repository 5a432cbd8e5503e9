/*
 * Writes one object to an HTTP response as a Server-Sent Events message: its JSON on a single data
 * line, the blank line that ends the message, then a flush so the client receives it at once.
 */
using Microsoft.AspNetCore.Http;
using Newtonsoft.Json;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace OrionIntegration.Services
{
    public class EventSender
    {
        /// <summary>
        /// The two newlines end the SSE message.
        /// </summary>
        private static readonly byte[] MessageEnd = Encoding.UTF8.GetBytes("\n\n");
        /// <summary>
        /// Nulls are omitted and output is unindented, so the JSON has no line breaks to split the
        /// data field; e.g. an object with Id 1 and Name null is sent as data: {"Id":1} followed by
        /// two newlines.
        /// </summary>
        private static readonly JsonSerializerSettings JsonSerializerSettings = new JsonSerializerSettings
        {
            NullValueHandling = NullValueHandling.Ignore, Formatting = Formatting.None
        };

        public static async Task SendEventsAsync<T>(T @event, HttpContext httpContext, CancellationToken cancellationToken)
        {
            // Cancellation is checked before anything is written, so a cancelled call leaves the
            // stream untouched.
            cancellationToken.ThrowIfCancellationRequested();

            var dataString = JsonConvert.SerializeObject(@event, JsonSerializerSettings);
            var eventData = Encoding.UTF8.GetBytes($"data: {dataString}");
            var response = httpContext.Response;
            await response.Body.WriteAsync(eventData, 0, eventData.Length, cancellationToken).ConfigureAwait(false);
            await response.Body.WriteAsync(MessageEnd, 0, MessageEnd.Length, cancellationToken).ConfigureAwait(false);
            await response.Body.FlushAsync(cancellationToken).ConfigureAwait(false);
        }
    }
}
