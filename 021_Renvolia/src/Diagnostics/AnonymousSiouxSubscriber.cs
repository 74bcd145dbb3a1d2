namespace Renvolia.Diagnostics
{
    using System;
    using Renvolia.Diagnostics.Contracts;

    /// <summary>Logging subscriber that routes the events back into an anonymous handler.</summary>
    public sealed class AnonymousSiouxSubscriber : ISiouxLogSubscriber
    {

        /// <summary>Create a new anonymous subscriber with a callback</summary>
        /// <param name="handler">Callback invoked for each received message</param>
        /// <param name="close">Callback invoked when the logging data-flow ends</param>
        public AnonymousSiouxSubscriber(Action<SiouxLogEvent> handler, Action close = null)
        {
            Contract.NotNull(handler);
            this.Handler = handler;
            // A null close becomes a no-op so OnCompleted can call it unconditionally.
            this.Close = close ?? (() => { });
        }

        public Action<SiouxLogEvent> Handler { get; }

        public Action Close { get; }

        public void OnMessage(in SiouxLogEvent evt)
        {
            this.Handler(evt);
        }

        public void OnCompleted()
        {
            this.Close();
        }

        /// <summary>
        /// The explicit interface implementation forwards to the public method, so both call paths
        /// reach the same Handler.
        /// </summary>
        void ISiouxLogSubscriber.OnMessage(in SiouxLogEvent evt)
        {
            this.OnMessage(in evt);
        }
    }
}
