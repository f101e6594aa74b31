// ReSharper disable once CheckNamespace
namespace SOLRIMEX.DataAccessLayer.Push
{
    /// <summary>
    /// A pushed message waiting in the consumer queue.
    /// </summary>
    public class SignalRConsumerElement
    {
        public SignalRConsumerElementType ConsumerElementType { get; }

        public object Message { get; }

        public SignalRConsumerElement(SignalRConsumerElementType consumerElementType, object message)
        {
            ConsumerElementType = consumerElementType;
            Message = message;
        }
    }
}
