// Stands for XLabs.Ioc as App and ShakeDetector call it: a SimpleContainer of factories, its resolver, and the
// static Resolver that holds it.
using System;
using System.Collections.Generic;

namespace XLabs.Ioc
{
    public interface IResolver
    {
        T Resolve<T>() where T : class;
    }

    public class SimpleContainer : IResolver
    {
        private readonly Dictionary<Type, Func<IResolver, object>> _factories = new Dictionary<Type, Func<IResolver, object>>();

        public SimpleContainer Register<T>(Func<IResolver, T> factory) where T : class
        {
            _factories[typeof(T)] = factory;
            return this;
        }

        public IResolver GetResolver()
        {
            return this;
        }

        public T Resolve<T>() where T : class
        {
            return _factories.TryGetValue(typeof(T), out var factory) ? (T)factory(this) : null;
        }
    }

    public static class Resolver
    {
        private static IResolver _resolver;

        public static bool IsSet => _resolver != null;

        public static void SetResolver(IResolver resolver)
        {
            _resolver = resolver;
        }

        public static T Resolve<T>() where T : class
        {
            return _resolver.Resolve<T>();
        }
    }
}
