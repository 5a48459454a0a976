// Stand-in for the missing Halfling engine: ValueChangedEventArgs<T> and WeakEventHandler (subscribing without keeping the subscriber alive).
using System.Reflection;

namespace Halfling.Events;

public class ValueChangedEventArgs<T> : EventArgs
{
	public ValueChangedEventArgs(T oldValue, T newValue)
	{
		OldValue = oldValue;
		NewValue = newValue;
	}

	public T OldValue { get; }
	public T NewValue { get; }
}

/// <summary>
/// Subscribes a handler to an event (found by name) so that the event does not keep the handler's target alive: once the
/// target is collected, the subscription removes itself the next time the event fires.
/// </summary>
public static class WeakEventHandler
{
	public static void Subscribe<TSource, TArgs>(TSource source, string eventName, EventHandler<TArgs> handler, bool strong = false)
		=> Hook(typeof(TSource), source ?? throw new ArgumentNullException(nameof(source)), eventName, handler, strong);

	public static void Subscribe<TSource>(TSource source, string eventName, EventHandler handler, bool strong = false)
		=> Hook(typeof(TSource), source ?? throw new ArgumentNullException(nameof(source)), eventName, handler, strong);

	public static void SubscribeStatic<TArgs>(Type type, string eventName, EventHandler<TArgs> handler, bool strong = false)
		=> Hook(type, null, eventName, handler, strong);

	public static void SubscribeStatic(Type type, string eventName, EventHandler handler, bool strong = false)
		=> Hook(type, null, eventName, handler, strong);

	static EventInfo FindEvent(Type type, object? source, string eventName)
	{
		const BindingFlags flags = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static | BindingFlags.FlattenHierarchy;
		var ev = (source?.GetType() ?? type).GetEvent(eventName, flags) ?? type.GetEvent(eventName, flags);
		if (ev == null)
			foreach (var iface in type.GetInterfaces())
				if ((ev = iface.GetEvent(eventName)) != null)
					break;
		return ev ?? throw new ArgumentException($"{type.Name} has no event {eventName}.", nameof(eventName));
	}

	static void Hook(Type type, object? source, string eventName, Delegate handler, bool strong)
	{
		var ev = FindEvent(type, source, eventName);
		var forwarder = new Forwarder(ev, source, handler, strong);
		var invoke = ev.EventHandlerType!.GetMethod("Invoke")!;
		var parameters = invoke.GetParameters();
		if (parameters.Length != 2)
			throw new ArgumentException($"Event {eventName} is not of the (sender, args) kind.", nameof(eventName));
		var method = typeof(Forwarder).GetMethod(nameof(Forwarder.Handle))!.MakeGenericMethod(parameters[1].ParameterType);
		forwarder.Subscription = Delegate.CreateDelegate(ev.EventHandlerType, forwarder, method);
		ev.GetAddMethod(true)!.Invoke(source, new object[] { forwarder.Subscription });
	}

	sealed class Forwarder
	{
		readonly EventInfo _event;
		readonly object? _source;
		readonly WeakReference? _target;
		readonly object? _strongTarget;
		readonly MethodInfo _method;
		readonly Delegate? _staticHandler;
		public Delegate? Subscription;

		public Forwarder(EventInfo ev, object? source, Delegate handler, bool strong)
		{
			_event = ev;
			_source = source;
			_method = handler.Method;
			if (handler.Target == null || strong)
			{
				_staticHandler = handler;
				_strongTarget = handler.Target;
			}
			else
				_target = new WeakReference(handler.Target);
		}

		public void Handle<TArgs>(object? sender, TArgs args)
		{
			if (_staticHandler != null)
			{
				_staticHandler.DynamicInvoke(sender, args);
				return;
			}
			object? target = _target!.Target;
			if (target == null)
			{
				_event.GetRemoveMethod(true)!.Invoke(_source, new object?[] { Subscription });
				return;
			}
			_method.Invoke(target, new object?[] { sender, args });
		}
	}
}
