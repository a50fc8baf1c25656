using System;
using System.Reactive.Linq;
using System.Reactive.Subjects;

namespace Oblatix.ManicTime.Shared
{
    public interface IEventPublisher
    {
        void Publish<T>(T @event);

        IObservable<T> GetEvent<T>();
    }

    /// <summary>
    /// Hands each published event to the subscribers of its type.
    /// </summary>
    public class EventPublisher : IEventPublisher
    {
        private readonly ISubject<object> _events = Subject.Synchronize(new Subject<object>());

        public void Publish<T>(T @event) => _events.OnNext(@event);

        public IObservable<T> GetEvent<T>() => _events.OfType<T>();
    }
}
