// Stand-in for Funq (the container in ServiceStack v3), written from this project's call sites.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Funq
{
    /// <summary>
    /// None builds a new instance on every Resolve (the default here); Container keeps the first one.
    /// </summary>
    public enum ReuseScope
    {
        None,
        Container
    }

    public interface IRegistration<T>
    {
        void ReusedWithin(ReuseScope scope);
    }

    public class Container
    {
        private readonly Dictionary<Type, Registration> _registrations = new Dictionary<Type, Registration>();

        public IRegistration<T> Register<T>(T instance)
        {
            return Register<T>(c => instance);
        }

        public IRegistration<T> Register<T>(Func<Container, T> factory)
        {
            var registration = new Registration<T>(factory);
            lock (_registrations)
            {
                _registrations[typeof(T)] = registration;
            }
            return registration;
        }

        /// <summary>
        /// Builds T with its greediest constructor, then sets each public settable property whose
        /// type is registered.
        /// </summary>
        public IRegistration<T> RegisterAutoWired<T>()
        {
            return Register<T>(c => (T)c.AutoWire(typeof(T)));
        }

        public T Resolve<T>()
        {
            object instance;
            if (!TryResolve(typeof(T), out instance))
            {
                // This stub throws InvalidOperationException here, where Funq throws its
                // ResolutionException.
                throw new InvalidOperationException(String.Format("Required dependency of type {0} could not be resolved", typeof(T).FullName));
            }
            return (T)instance;
        }

        internal bool TryResolve(Type type, out object instance)
        {
            Registration registration;
            lock (_registrations)
            {
                _registrations.TryGetValue(type, out registration);
            }
            instance = registration != null ? registration.Get(this) : null;
            return registration != null;
        }

        internal object AutoWire(Type type)
        {
            var ctor = type.GetConstructors().OrderByDescending(c => c.GetParameters().Length).First();
            var args = ctor.GetParameters().Select(p =>
                {
                    object arg;
                    if (!TryResolve(p.ParameterType, out arg))
                    {
                        throw new InvalidOperationException(String.Format("Required dependency of type {0} could not be resolved", p.ParameterType.FullName));
                    }
                    return arg;
                }).ToArray();
            var instance = ctor.Invoke(args);

            foreach (var property in type.GetProperties().Where(p => p.GetSetMethod() != null && p.GetIndexParameters().Length == 0))
            {
                object value;
                if (TryResolve(property.PropertyType, out value))
                {
                    property.SetValue(instance, value, null);
                }
            }
            return instance;
        }
    }

    internal abstract class Registration
    {
        internal abstract object Get(Container container);
    }

    internal class Registration<T> : Registration, IRegistration<T>
    {
        private readonly Func<Container, T> _factory;
        /// <summary>
        /// This starts at None, so a registration without ReusedWithin builds a new instance on
        /// every Resolve. Funq's default reuse is Container, which shares one instance.
        /// </summary>
        private ReuseScope _scope = ReuseScope.None;
        private bool _created;
        private T _instance;

        internal Registration(Func<Container, T> factory)
        {
            _factory = factory;
        }

        public void ReusedWithin(ReuseScope scope)
        {
            _scope = scope;
        }

        internal override object Get(Container container)
        {
            if (_scope != ReuseScope.Container)
            {
                return _factory(container);
            }

            lock (this)
            {
                if (!_created)
                {
                    _instance = _factory(container);
                    _created = true;
                }
                return _instance;
            }
        }
    }
}
