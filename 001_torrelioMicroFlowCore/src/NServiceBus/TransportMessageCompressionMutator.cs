using System.IO;
using System.IO.Compression;
using System.Threading.Tasks;
using NServiceBus.MessageMutator;

namespace torrelio.MicroFlow.Core.NServiceBus
{
    /// <summary>
    /// Comprime o corpo de cada mensagem enviada e o restaura ao receber. O header marca o corpo
    /// comprimido, então uma mensagem sem ele é lida como veio; ele fica na mensagem, pois uma nova
    /// tentativa volta com o corpo ainda comprimido.
    /// </summary>
    public class TransportMessageCompressionMutator : IMutateOutgoingTransportMessages, IMutateIncomingTransportMessages
    {
        private const string CompressionHeader = "torrelio.MicroFlow.Compressed";

        public Task MutateOutgoing(MutateOutgoingTransportMessageContext context)
        {
            using (var output = new MemoryStream())
            {
                using (var gzip = new GZipStream(output, CompressionMode.Compress))
                {
                    gzip.Write(context.OutgoingBody, 0, context.OutgoingBody.Length);
                }
                context.OutgoingBody = output.ToArray();
            }
            context.OutgoingHeaders[CompressionHeader] = "gzip";
            return Task.CompletedTask;
        }

        public Task MutateIncoming(MutateIncomingTransportMessageContext context)
        {
            if (!context.Headers.ContainsKey(CompressionHeader))
                return Task.CompletedTask;

            using (var input = new GZipStream(new MemoryStream(context.Body), CompressionMode.Decompress))
            using (var output = new MemoryStream())
            {
                input.CopyTo(output);
                context.Body = output.ToArray();
            }
            return Task.CompletedTask;
        }
    }
}
