/*
 * Gives the guest screen the current dynamic context, a stream of its changes and a way to
 * republish it.
 */
using System;
using Plugin.App.Models.ElectronicQueue;

namespace Plugin.App.Interfaces
{
    public interface IEqContextService
    {
        IObservable<ElectronicQueueDynamicContext> DynamicContextChanged { get; }

        ElectronicQueueDynamicContext DynamicContext { get; }

        void ForceNotify();
    }
}
