// Stand-in for the Ninject dependency injection library (not served by the package registry).
// Holds only what the add-in calls: modules with Bind<T>().To<TImpl>()/ToSelf()/InSingletonScope()/Named(),
// a StandardKernel built from modules, kernel.Get<T>(), [Inject] on constructors and properties and
// [Named] on parameters. Concrete classes without a binding are created on each request; a singleton
// binding gives one instance per kernel.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using Ninject.Activation;
using Ninject.Modules;

namespace Ninject
{
    /// <summary>Marks the constructor to use, or a public property to fill after construction.</summary>
    [AttributeUsage(AttributeTargets.Constructor | AttributeTargets.Property)]
    public class InjectAttribute : Attribute
    {
    }

    /// <summary>Picks the binding with this name for a parameter.</summary>
    [AttributeUsage(AttributeTargets.Parameter | AttributeTargets.Property)]
    public class NamedAttribute : Attribute
    {
        public NamedAttribute(string name)
        {
            Name = name;
        }

        public string Name { get; private set; }
    }

    public interface IKernel
    {
        void AddBinding(Binding binding);

        T Get<T>();
    }

    public class StandardKernel : IKernel
    {
        readonly List<Binding> bindings = new List<Binding>();
        readonly Dictionary<Binding, object> singletons = new Dictionary<Binding, object>();
        readonly List<Binding> activating = new List<Binding>();
        readonly object sync = new object();

        /// <summary>
        /// The kernel registers only the bindings its modules add. Unlike Ninject, whose kernel
        /// binds IKernel to itself, this stub throws when IKernel is requested.
        /// </summary>
        public StandardKernel(params INinjectModule[] modules)
        {
            foreach (var module in modules)
                module.OnLoad(this);
        }

        public void AddBinding(Binding binding)
        {
            lock (sync)
                bindings.Add(binding);
        }

        public T Get<T>()
        {
            return (T)Resolve(typeof(T), null);
        }

        object Resolve(Type service, string name)
        {
            lock (sync)
            {
                var matches = bindings.Where(b => b.Service == service && (name == null || b.Name == name)).ToList();
                // Resolution failures here throw InvalidOperationException. These are more than
                // one matching binding, no usable binding and a cyclical dependency. Ninject
                // throws ActivationException for these cases.
                if (matches.Count > 1)
                    throw new InvalidOperationException("More than one matching binding is available for " + service);
                var binding = matches.FirstOrDefault();
                if (binding == null)
                {
                    if (!IsSelfBindable(service) || name != null)
                        throw new InvalidOperationException("No matching binding is available for " + service + (name == null ? "" : " named " + name));
                    binding = new Binding(service) { Implementation = service };
                }
                object instance;
                if (binding.Singleton && singletons.TryGetValue(binding, out instance))
                    return instance;
                if (activating.Contains(binding))
                    throw new InvalidOperationException("Cyclical dependency detected while activating " + binding.Implementation);
                activating.Add(binding);
                try
                {
                    instance = Activate(binding.Implementation);
                }
                finally
                {
                    activating.Remove(binding);
                }
                if (binding.Singleton)
                    singletons[binding] = instance;
                return instance;
            }
        }

        object Activate(Type type)
        {
            var ctors = type.GetConstructors();
            var ctor = ctors.FirstOrDefault(c => c.IsDefined(typeof(InjectAttribute), true))
                ?? ctors.OrderByDescending(c => c.GetParameters().Length)
                    .FirstOrDefault(c => c.GetParameters().All(p => CanResolve(p.ParameterType)));
            if (ctor == null)
                throw new InvalidOperationException("No usable constructor on " + type);
            var args = ctor.GetParameters().Select(p => Resolve(p.ParameterType, NameOf(p.GetCustomAttribute<NamedAttribute>()))).ToArray();
            var instance = Invoke(() => ctor.Invoke(args));
            foreach (var property in type.GetProperties(BindingFlags.Public | BindingFlags.Instance))
            {
                if (property.CanWrite && property.IsDefined(typeof(InjectAttribute), true))
                {
                    var value = Resolve(property.PropertyType, NameOf(property.GetCustomAttribute<NamedAttribute>()));
                    Invoke(() => { property.SetValue(instance, value); return null; });
                }
            }
            return instance;
        }

        static object Invoke(Func<object> call)
        {
            try
            {
                return call();
            }
            catch (TargetInvocationException e)
            {
                ExceptionDispatchInfo.Capture(e.InnerException).Throw();
                throw;
            }
        }

        static string NameOf(NamedAttribute named)
        {
            return named == null ? null : named.Name;
        }

        bool CanResolve(Type type)
        {
            return bindings.Any(b => b.Service == type) || IsSelfBindable(type);
        }

        static bool IsSelfBindable(Type type)
        {
            return type.IsClass && !type.IsAbstract && type != typeof(string) && !type.ContainsGenericParameters;
        }
    }
}

namespace Ninject.Activation
{
    /// <summary>What one Bind call recorded: the requested type, the class created for it, its name and scope.</summary>
    public class Binding
    {
        public Binding(Type service)
        {
            Service = service;
        }

        public Type Service { get; private set; }
        public Type Implementation { get; set; }
        public string Name { get; set; }
        public bool Singleton { get; set; }
    }
}

namespace Ninject.Syntax
{
    public class BindingSyntax<T>
    {
        readonly Binding binding;

        public BindingSyntax(Binding binding)
        {
            this.binding = binding;
        }

        public BindingSyntax<T> To<TImplementation>() where TImplementation : T
        {
            binding.Implementation = typeof(TImplementation);
            return this;
        }

        public BindingSyntax<T> ToSelf()
        {
            binding.Implementation = typeof(T);
            return this;
        }

        public BindingSyntax<T> InSingletonScope()
        {
            binding.Singleton = true;
            return this;
        }

        public BindingSyntax<T> Named(string name)
        {
            binding.Name = name;
            return this;
        }
    }
}

namespace Ninject.Modules
{
    public interface INinjectModule
    {
        void OnLoad(IKernel kernel);
    }

    public abstract class NinjectModule : INinjectModule
    {
        IKernel kernel;

        public abstract void Load();

        public void OnLoad(IKernel kernel)
        {
            this.kernel = kernel;
            Load();
        }

        protected Syntax.BindingSyntax<T> Bind<T>()
        {
            var binding = new Binding(typeof(T)) { Implementation = typeof(T) };
            kernel.AddBinding(binding);
            return new Syntax.BindingSyntax<T>(binding);
        }
    }
}
