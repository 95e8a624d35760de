using System;
using Ninject;
using Ninject.Modules;

namespace Plugin.EvbeNor.App.DependencyInjection.Controllers
{
    /// <summary>
    /// Контроллер управления структурой объектов приложения
    /// </summary>
    public class NinjectController : IDisposable
    {
        /// <summary>
        /// Ninject-модуль зависимостей
        /// </summary>
        private readonly NinjectModule Module;
        
        /// <summary>
        /// Главный контроллер, обеспечивающий работу плагина с DI фреймворком
        /// </summary>
        public IKernel Kernel { get; private set; }

        /// <param name="module">Ninject-модуль зависимостей</param>
        public NinjectController(NinjectModule module)
        {
            Module = module;
            
            // The kernel is built as soon as the controller is created.
            ResetModule();
        }

        /// <summary>
        /// Сбросить внедрения зависимостей
        /// </summary>
        public void ResetModule()
        {
            // The new kernel is built before the old one is disposed, so a failed build leaves the
            // old kernel in place. This always uses the constructor's module.
            var kernel = Kernel;
            Kernel = new StandardKernel(Module);
            kernel?.Dispose();
        }
        
        /// <summary>
        /// Установить новый модуль зависимостей для плгана
        /// </summary>
        /// <param name="ninjectModule">Ninject-модуль зависимостей</param>
        public void SetModule(NinjectModule ninjectModule)
        {
            // The module passed here is not kept, so a later ResetModule goes back to the
            // constructor's module.
            var kernel = Kernel;
            Kernel = new StandardKernel(ninjectModule);
            kernel?.Dispose();
        }

        /// <inheritdoc cref="Dispose"/>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        
        /// <summary>
        /// Метод, обеспечивающий освобождение ресурсов, занятых кодом
        /// </summary>
        /// <param name="disposing">Состояние ресурса</param>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Освобождаем управляемые ресурсы
                Kernel?.Dispose();
                // This disposes the constructor's module, not one given to SetModule.
                Module?.Dispose();
            }
        }

        ~NinjectController()
        {
            // With disposing false nothing is released.
            Dispose(false);
        }
    }
}
