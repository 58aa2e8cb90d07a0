/*
 * Exposes the SignalR port to callers of the SGalneTraService COM service; the package creates it
 * with itself as provider, and each call reads the port through that package.
 */
using System.Runtime.InteropServices;
using EnvDTE;
using NLog;
using CyneRex.VsExt.ComDataModel.Interfaces;
using Microsoft.VisualStudio.OLE.Interop;
using EnvDTE80;
using System;

namespace GalneTra
{
    [Guid("88AC1D76-4438-451D-90A8-20677331C25A")]
    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.None)]
    public class GalneTraService : SGalneTraService, IGalneTraService
    {
        private Microsoft.VisualStudio.OLE.Interop.IServiceProvider _provider;
        /// <summary>
        /// Null when the provider is not the package.
        /// </summary>
        private GalneTraPackage Package => _provider as GalneTraPackage;

        public GalneTraService(Microsoft.VisualStudio.OLE.Interop.IServiceProvider provider)
        {
            _provider = provider;
        }

        public int SignalRPort() => Package.SignalRPort;
    }
}
