/*
 * On non-Windows hosts, sets up ASP.NET Core data protection to keep its key ring in
 * AutofacDataProtectionRepository, and NullXmlEncryptor leaves the key XML unencrypted. On Windows
 * nothing is registered here.
 */
using System;
using Autofac;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.AspNetCore.DataProtection.KeyManagement;
using Microsoft.AspNetCore.DataProtection.Repositories;
using Microsoft.AspNetCore.DataProtection.XmlEncryption;
using Microsoft.Extensions.DependencyInjection;

internal static class DataProtectionContainerExtensions {
    public static void AddContainerKeyRepository(this IServiceCollection services, IContainer container) {
        if (OperatingSystem.IsWindows())
            return;

        services.AddDataProtection()
            .AddKeyManagementOptions(mo => {
                mo.XmlEncryptor = new NullXmlEncryptor();
                // This resolves only when the key management options are built, so the container
                // must be ready by then.
                mo.XmlRepository = container.Resolve<AutofacDataProtectionRepository>();
            });
    } //AddContainerKeyRepository
} //DataProtectionContainerExtensions
