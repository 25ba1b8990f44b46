using System;
using System.ComponentModel.Composition;
using System.Globalization;
using System.Reflection;
using PelsaVik.ArcFMConnectivityEvaluator.Properties;
using PelsaVik.Desktop.Common.Interfaces;

namespace PelsaVik.ArcFMConnectivityEvaluator.Services;

[Export(typeof(IProductInformation)), PartCreationPolicy(CreationPolicy.Shared)]
internal sealed class ProductInformation : IProductInformation
{
    /// <summary>
    /// Set as a side effect of building an instance, so it stays null until one exists.
    /// </summary>
    internal static string? AppCopyrightInfo { get; private set; }

    
    private const string ProductName = "ArcFM Connectivity Evaluator";
    private const string MarketingVersion = "11.0.0";

    [ImportingConstructor]
    public ProductInformation()
    {
        var entryAssembly = Assembly.GetEntryAssembly();
        this.ApplicationName = ProductName;
        Version = MarketingVersion;
        CopyrightInformation = string.Format(CultureInfo.CurrentUICulture, Resources.Copyright_Information, GetCopyrightInfo(entryAssembly));
        SubTitle = string.Empty;
    }


    public string ApplicationName { get; private set; }
    public string SubTitle { get; private set; }
    public string Version { get; private set; }
    public string CopyrightInformation { get; private set; }

    private static string GetCopyrightInfo(Assembly? entryAssembly)
    {
        AppCopyrightInfo = (Attribute.GetCustomAttribute(entryAssembly ?? Assembly.GetEntryAssembly()!, typeof(AssemblyCopyrightAttribute)) as AssemblyCopyrightAttribute)?.Copyright ?? "Copyright © 2002-2021 Zallanex Electric Smart Grid Solutions";
        return AppCopyrightInfo;
    }

    private static string GetVersion(Assembly? entryAssembly)
    {
        var version = (entryAssembly ?? Assembly.GetEntryAssembly())!.GetName();
        return String.Format(CultureInfo.CurrentUICulture, Resources.AboutProductViewModel_Version, $"{version.Version.Major}.{version.Version.Minor}");
    }
}
