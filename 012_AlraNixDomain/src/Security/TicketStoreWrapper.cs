using System;
using System.Security.Claims;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.Extensions.DependencyInjection;

namespace AlraNix.Domain.Security
{
    /// <summary>
    /// Every ticket operation is handed to a store resolved per call, so this object can live long
    /// while the store stays short-lived.
    /// </summary>
    public class TicketStoreWrapper : ITicketStore
    {
        private readonly IServiceProvider _serviceProvider;

        /// <summary>
        /// The provider is kept so a scope can be created on demand.
        /// </summary>
        public TicketStoreWrapper(IServiceProvider serviceProvider)
        {
            _serviceProvider = serviceProvider;
        }

        private ITicketStore GetTicketStore()
        {
            // Each call opens a new scope, so a store with scoped dependencies gets fresh
            // instances for that one operation. GetRequiredService throws if no ITicketStore is
            // registered.
            return _serviceProvider.CreateScope().ServiceProvider
                .GetRequiredService<ITicketStore>();
        }

        public Task<string> StoreAsync(AuthenticationTicket ticket)
        {
            return GetTicketStore().StoreAsync(ticket);
        }

        public Task RenewAsync(string key, AuthenticationTicket ticket)
        {
            return GetTicketStore().RenewAsync(key, ticket);
        }

        public Task<AuthenticationTicket> RetrieveAsync(string key)
        {
            return GetTicketStore().RetrieveAsync(key);
        }

        public Task RemoveAsync(string key)
        {
            return GetTicketStore().RemoveAsync(key);
        }
    }
}
