// Stand-in for the Matrix42 host's dependency injection and security contracts: not the real product.
using System;
using System.Collections.Generic;
using System.Security.Principal;

namespace Matrix42.Hosting.Contracts
{
    public interface IDependencyRegistrator
    {
        void Register(IDependencyContainer container, IDependencyResolver resolver);
    }

    public interface IDependencyContainer
    {
        void RegisterInstance(Type type, object instance);
    }

    public interface IDependencyResolver
    {
        object TryGet(Type type);

        T TryGet<T>() where T : class;
    }

    /// <summary>The host's container: one instance per registered type.</summary>
    public class DependencyContainer : IDependencyContainer, IDependencyResolver
    {
        private readonly Dictionary<Type, object> instances = new Dictionary<Type, object>();

        public void RegisterInstance(Type type, object instance) => instances[type] = instance;

        public object TryGet(Type type) => instances.TryGetValue(type, out var instance) ? instance : null;

        public T TryGet<T>() where T : class => TryGet(typeof(T)) as T;
    }
}

namespace Matrix42.Contracts.Common.Security
{
    public interface IM42Principal : IPrincipal
    {
        IM42Principal InteractivePrincipal { get; }

        M42Identity M42Identity { get; }
    }

    public class M42Identity : IIdentity
    {
        public M42Identity(Guid userFragmentId) { UserFragmentID = userFragmentId; }

        public Guid UserFragmentID { get; }
        public string Name => UserFragmentID.ToString();
        public string AuthenticationType => "Matrix42";
        public bool IsAuthenticated => true;
    }

    /// <summary>The signed-in user as the host sets it on <c>Thread.CurrentPrincipal</c>.</summary>
    public class M42Principal : IM42Principal
    {
        public M42Principal(Guid userFragmentId) { M42Identity = new M42Identity(userFragmentId); }

        public IM42Principal InteractivePrincipal => this;
        public M42Identity M42Identity { get; }
        public IIdentity Identity => M42Identity;

        public bool IsInRole(string role) => false;
    }
}
