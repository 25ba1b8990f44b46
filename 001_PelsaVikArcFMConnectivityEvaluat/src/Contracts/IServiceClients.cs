/*
 * Gives the evaluator its backend data: key-value resources for the Service Bus connection string,
 * plugins and theme, writing the theme, user info, a production flag and the tenancy address.
 */
using PelsaVik.Client.Auth.Contracts;
using PelsaVik.KvStorage.Contracts.Resources;
using PelsaVik.WindowsPresentation;
using System;
using System.Threading.Tasks;

namespace PelsaVik.ArcFMConnectivityEvaluator.Contracts
{
    public interface IServiceClients
    {
        Task<KeyValueResource> GetServiceBusConnectionStringAsync();

        Task<KeyValueResource> GetPluginsAsync();

        Task<KeyValueResource> GetTheme();

        Task PutTheme(Theme theme);

        IUserInfoProvider UserInfo { get; }

        bool IsProduction { get; }

        Uri TenancyUrl { get; }
    }
}
