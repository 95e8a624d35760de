// Stand-in for Ninject (not served on NuGet here): a small kernel with the members the plug-in calls.
// To<T>() builds T through its public constructor, resolving the parameters from the kernel;
// singletons are kept per kernel and disposed with it; Bind on a created kernel replaces the service's binding.
using System;
using System.Collections.Concurrent;
using System.Linq;
using Ninject.Modules;

namespace Ninject
{
    public interface IContext
    {
        IKernel Kernel { get; }
    }

    public interface IKernel : IContext, IDisposable
    {
        BindingSyntax<T> Bind<T>();
        T Get<T>();
    }

    public class Binding
    {
        internal Func<IContext, object> Factory;
        internal bool Singleton;
        private object instance;

        internal object Resolve(IContext context)
        {
            if (!Singleton) return Factory(context);
            lock (this) return instance ??= Factory(context);
        }

        internal void Dispose()
        {
            lock (this) (instance as IDisposable)?.Dispose();
        }
    }

    public class BindingSyntax<T> : Binding
    {

        public BindingSyntax<T> To<TImplementation>() where TImplementation : T
        {
            Factory = context => StandardKernel.Build(context.Kernel, typeof(TImplementation));
            return this;
        }

        public BindingSyntax<T> ToMethod(Func<IContext, T> method)
        {
            Factory = context => method(context);
            return this;
        }

        public void InSingletonScope() => Singleton = true;
    }

    public class ActivationException : Exception
    {
        public ActivationException(string message) : base(message) { }
    }

    public class StandardKernel : IKernel
    {
        private readonly ConcurrentDictionary<Type, Binding> bindings = new ConcurrentDictionary<Type, Binding>();

        public StandardKernel(params INinjectModule[] modules)
        {
            foreach (var module in modules)
            {
                module.OnLoad(this);
            }
        }

        public IKernel Kernel => this;

        public BindingSyntax<T> Bind<T>()
        {
            var binding = new BindingSyntax<T>();
            // This overwrites an earlier binding of the same service, whereas Ninject keeps adding
            // bindings, and a Get that matches several of them throws.
            bindings[typeof(T)] = binding;
            return binding;
        }

        public T Get<T>() => (T) Get(typeof(T));

        public void Dispose()
        {
            foreach (var binding in bindings.Values) binding.Dispose();
        }

        private object Get(Type service)
        {
            // A service with no binding throws here, unlike Ninject, which binds an unregistered
            // concrete class to itself and builds it.
            if (!bindings.TryGetValue(service, out var binding))
                throw new ActivationException($"No binding for {service.Name}.");
            return binding.Resolve(this);
        }

        internal static object Build(IKernel kernel, Type type)
        {
            // This takes the constructor with the most parameters even if some can't be resolved,
            // where Ninject prefers a constructor whose parameters it can satisfy.
            var constructor = type.GetConstructors().OrderByDescending(item => item.GetParameters().Length).First();
            var arguments = constructor.GetParameters().Select(item => ((StandardKernel) kernel).Get(item.ParameterType)).ToArray();
            return constructor.Invoke(arguments);
        }
    }
}

namespace Ninject.Modules
{
    public interface INinjectModule : IDisposable
    {
        void OnLoad(IKernel kernel);
    }

    public abstract class NinjectModule : INinjectModule
    {
        public IKernel Kernel { get; private set; }

        public abstract void Load();

        public void OnLoad(IKernel kernel)
        {
            Kernel = kernel;
            Load();
        }

        protected BindingSyntax<T> Bind<T>() => Kernel.Bind<T>();

        public void Dispose() => Kernel = null;
    }
}
