// VSTO runtime stand-in (Microsoft.Office.Tools, .Excel, .Ribbon and
// Microsoft.VisualStudio.Tools.Applications.Runtime): a plain replacement for the Visual Studio Tools
// for Office runtime, only what the add-ins' generated code calls and what a host needs to load an
// add-in as Office does (EntryPoint).
namespace Microsoft.Office.Tools
{
    using System;
    using System.ComponentModel;
    using Microsoft.Office.Core;
    using Microsoft.Office.Tools.Ribbon;

    /// <summary>
    /// The calls the runtime makes on a loaded add-in, in this order: Initialize,
    /// InitializeDataBindings, FinishInitialization (Startup), RequestService (the ribbon), and
    /// OnShutdown when Office closes.
    /// </summary>
    public interface EntryPoint
    {
        void Initialize(IServiceProvider hostContext);
        void InitializeDataBindings();
        void FinishInitialization();
        object RequestService(Guid serviceGuid);
        void OnShutdown();
    }

    /// <summary>
    /// The document cache of document-level customizations; an application add-in has none.
    /// </summary>
    public interface ICachedDataProvider
    {
        bool IsCacheInitialized { get; }
        void FillCachedData(object hostItem);
        void StartCaching(object hostItem, string memberName);
        void StopCaching(object hostItem, string memberName);
        bool IsCached(object hostItem, string memberName);
        bool NeedsFill(object hostItem, string memberName);
    }

    public class Factory
    {
        public CustomTaskPaneCollection CreateCustomTaskPaneCollection(IServiceProvider serviceProvider, object hostItemProvider, string primaryCookie, string identifier, object containerComponent)
        {
            return new CustomTaskPaneCollection();
        }

        public SmartTagCollection CreateSmartTagCollection(IServiceProvider serviceProvider, object hostItemProvider, string primaryCookie, string identifier, object containerComponent)
        {
            return new SmartTagCollection();
        }

        public RibbonFactory GetRibbonFactory()
        {
            return new RibbonFactory();
        }
    }

    /// <summary>
    /// The add-in's task panes; the add-ins add none.
    /// </summary>
    public class CustomTaskPaneCollection : ISupportInitialize, IDisposable
    {
        public void BeginInit()
        {
        }

        public void EndInit()
        {
        }

        public void Dispose()
        {
        }
    }

    /// <summary>
    /// The add-in's smart tags; the add-ins add none.
    /// </summary>
    public class SmartTagCollection : ISupportInitialize, IDisposable
    {
        public void BeginInit()
        {
        }

        public void EndInit()
        {
        }

        public void Dispose()
        {
        }
    }

    public abstract class AddInBase : Component, EntryPoint, ISupportInitialize
    {
        private readonly IServiceProvider _serviceProvider;

        protected AddInBase(Factory factory, IServiceProvider serviceProvider, string primaryCookie, string identifier)
        {
            _serviceProvider = serviceProvider;
        }

        public event EventHandler Startup;
        public event EventHandler Shutdown;

        /// <summary>
        /// Always null: an application add-in has no cached data.
        /// </summary>
        public ICachedDataProvider DataHost
        {
            get { return null; }
        }

        public void BeginInit()
        {
        }

        public void EndInit()
        {
        }

        /// <summary>
        /// The host's object of that type (the Application), from the service provider the host
        /// gave the add-in.
        /// </summary>
        protected T GetHostItem<T>(Type primaryType, string primaryCookie)
        {
            return (T)_serviceProvider.GetService(primaryType);
        }

        protected virtual void Initialize()
        {
        }

        protected virtual void InitializeDataBindings()
        {
        }

        protected virtual void FinishInitialization()
        {
        }

        protected virtual void OnStartup()
        {
            if (Startup != null)
            {
                Startup(this, EventArgs.Empty);
            }
        }

        protected virtual void OnShutdown()
        {
            if (Shutdown != null)
            {
                Shutdown(this, EventArgs.Empty);
            }
        }

        protected virtual IRibbonExtensibility CreateRibbonExtensibilityObject()
        {
            return null;
        }

        /// <summary>
        /// Office asks for IRibbonExtensibility by its GUID to load the add-in's ribbon.
        /// </summary>
        protected virtual object RequestService(Guid serviceGuid)
        {
            return serviceGuid == typeof(IRibbonExtensibility).GUID ? CreateRibbonExtensibilityObject() : null;
        }

        void EntryPoint.Initialize(IServiceProvider hostContext)
        {
            Initialize();
        }

        void EntryPoint.InitializeDataBindings()
        {
            InitializeDataBindings();
        }

        void EntryPoint.FinishInitialization()
        {
            FinishInitialization();
        }

        object EntryPoint.RequestService(Guid serviceGuid)
        {
            return RequestService(serviceGuid);
        }

        void EntryPoint.OnShutdown()
        {
            OnShutdown();
        }
    }
}

namespace Microsoft.Office.Tools.Excel
{
    /// <summary>
    /// The factory VSTO hands an Excel add-in's constructor.
    /// </summary>
    public class ApplicationFactory : Microsoft.Office.Tools.Factory
    {
    }
}

namespace Microsoft.Office.Tools.Excel.Extensions
{
    /// <summary>
    /// Home of VSTO's extension methods for Excel objects; the add-in imports the namespace and calls
    /// none of them.
    /// </summary>
    public static class WorkbookExtensions
    {
    }
}

namespace Microsoft.Office.Tools.Ribbon
{
    /// <summary>
    /// Creates the ribbon designer's objects; passed to an add-in's ribbon collection.
    /// </summary>
    public class RibbonFactory
    {
    }

    public abstract class RibbonCollectionBase
    {
        protected RibbonCollectionBase(RibbonFactory factory)
        {
        }
    }
}

namespace Microsoft.VisualStudio.Tools.Applications.Runtime
{
    using System;

    /// <summary>
    /// Marks the add-in's startup class in the generated code.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class StartupObjectAttribute : Attribute
    {
        public StartupObjectAttribute(int index)
        {
            Index = index;
        }

        public int Index { get; private set; }
    }
}
