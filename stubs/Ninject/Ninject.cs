// Stand-in for Ninject, the dependency-injection kernel the add-in's composition root
// (CompositionRoot.NinjectMapper) builds on, which no package registry here serves. It is a small
// working kernel with only what the composition root calls: Bind/Rebind of one or two services
// To an implementation (constructor injection: the public constructor with the most parameters
// that can all be resolved) or ToConstant, singleton scope, Get, and Dispose, which disposes the
// instances the kernel created, last created first.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Ninject.Syntax;

namespace Ninject
{
    public class ActivationException : Exception
    {
        public ActivationException(string message) : base(message)
        {
        }
    }

    public interface IKernel : IDisposable
    {
        IBindingToSyntax<T> Bind<T>();
        IBindingToSyntax<T1> Bind<T1, T2>();
        IBindingToSyntax<T> Rebind<T>();
        T Get<T>();
    }

    public class StandardKernel : IKernel
    {
        private readonly object _lock = new object();
        private readonly Dictionary<Type, Binding> _bindings = new Dictionary<Type, Binding>();
        private readonly List<object> _activated = new List<object>();
        private readonly HashSet<Type> _resolving = new HashSet<Type>();

        public IBindingToSyntax<T> Bind<T>()
        {
            return new BindingBuilder<T>(Add(typeof(T)));
        }

        public IBindingToSyntax<T1> Bind<T1, T2>()
        {
            var binding = Add(typeof(T1));
            lock (_lock)
            {
                _bindings[typeof(T2)] = binding;
            }
            return new BindingBuilder<T1>(binding);
        }

        public IBindingToSyntax<T> Rebind<T>()
        {
            lock (_lock)
            {
                _bindings.Remove(typeof(T));
            }
            return Bind<T>();
        }

        public T Get<T>()
        {
            return (T)Resolve(typeof(T));
        }

        private Binding Add(Type service)
        {
            lock (_lock)
            {
                // A second Bind for a service throws here; Ninject accepts several bindings for
                // one service and fails only when Get finds more than one match.
                if (_bindings.ContainsKey(service))
                {
                    throw new ActivationException("A binding for " + service.FullName + " exists already; use Rebind.");
                }
                var binding = new Binding();
                _bindings[service] = binding;
                return binding;
            }
        }

        private object Resolve(Type service)
        {
            lock (_lock)
            {
                // In this stub an unbound type always throws, even a concrete class; Ninject's
                // StandardKernel binds such a class to itself implicitly.
                if (!_bindings.TryGetValue(service, out var binding))
                {
                    throw new ActivationException("No binding for " + service.FullName);
                }
                if (binding.HasConstant)
                {
                    return binding.Constant;
                }
                if (binding.Singleton && binding.Instance != null)
                {
                    return binding.Instance;
                }
                if (binding.Implementation == null)
                {
                    throw new ActivationException("The binding for " + service.FullName + " names no implementation");
                }
                if (!_resolving.Add(service))
                {
                    throw new ActivationException("Cyclical dependency while activating " + service.FullName);
                }
                try
                {
                    var instance = Create(binding.Implementation);
                    if (binding.Singleton)
                    {
                        binding.Instance = instance;
                    }
                    _activated.Add(instance);
                    return instance;
                }
                finally
                {
                    _resolving.Remove(service);
                }
            }
        }

        private object Create(Type implementation)
        {
            // Only parameter count and explicit bindings decide; Ninject also prefers a
            // constructor marked [Inject] and counts self-bindable parameter types.
            var constructor = implementation.GetConstructors()
                .OrderByDescending(c => c.GetParameters().Length)
                .FirstOrDefault(c => c.GetParameters().All(p => _bindings.ContainsKey(p.ParameterType)));
            if (constructor == null)
            {
                throw new ActivationException("No constructor of " + implementation.FullName + " can be satisfied");
            }
            var arguments = constructor.GetParameters().Select(p => Resolve(p.ParameterType)).ToArray();
            try
            {
                return constructor.Invoke(arguments);
            }
            catch (TargetInvocationException e)
            {
                throw new ActivationException("Activating " + implementation.FullName + " failed: " + e.InnerException?.Message);
            }
        }

        public void Dispose()
        {
            List<object> activated;
            lock (_lock)
            {
                // This disposes every instance the kernel created, transient ones included;
                // Ninject disposes only instances a scope such as singleton holds.
                activated = _activated.Distinct().Reverse().ToList();
                _activated.Clear();
                _bindings.Clear();
            }
            foreach (var disposable in activated.OfType<IDisposable>())
            {
                disposable.Dispose();
            }
        }
    }

    internal class Binding
    {
        public Type Implementation;
        public bool Singleton;
        public bool HasConstant;
        public object Constant;
        public object Instance;
    }
}

namespace Ninject.Syntax
{
    public interface IBindingToSyntax<T>
    {
        IBindingInSyntax<T> To<TImplementation>() where TImplementation : T;
        IBindingInSyntax<T> ToConstant<TImplementation>(TImplementation value) where TImplementation : T;
    }

    public interface IBindingInSyntax<T>
    {
        void InSingletonScope();
    }

    internal class BindingBuilder<T> : IBindingToSyntax<T>, IBindingInSyntax<T>
    {
        private readonly Binding _binding;

        public BindingBuilder(Binding binding)
        {
            _binding = binding;
        }

        public IBindingInSyntax<T> To<TImplementation>() where TImplementation : T
        {
            _binding.Implementation = typeof(TImplementation);
            return this;
        }

        public IBindingInSyntax<T> ToConstant<TImplementation>(TImplementation value) where TImplementation : T
        {
            _binding.HasConstant = true;
            _binding.Constant = value;
            return this;
        }

        public void InSingletonScope()
        {
            _binding.Singleton = true;
        }
    }
}
