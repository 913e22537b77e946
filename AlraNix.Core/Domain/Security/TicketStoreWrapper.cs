/*
 * Each ticket-store operation is forwarded to an ITicketStore resolved from a new
 * dependency-injection scope created for that single call, then the scope is disposed. Scoped
 * services behind the store therefore live only for one store, renew, retrieve or remove call.
 */
using System;
using System.Security.Claims;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.Extensions.DependencyInjection;

namespace AlraNix.Domain.Security
{
    public class TicketStoreWrapper : ITicketStore
    {
        /// <summary>
        /// The root provider is kept, not a resolved store, so every call resolves its store
        /// afresh.
        /// </summary>
        private readonly IServiceProvider _serviceProvider;

        public TicketStoreWrapper(IServiceProvider serviceProvider)
        {
            _serviceProvider = serviceProvider;
        }

        public async Task<string> StoreAsync(AuthenticationTicket ticket)
        {
            // The await sits inside the using block, so the scope is disposed only after the
            // delegated call finishes.
            using (var scope = _serviceProvider.CreateScope())
            {
                return await scope.ServiceProvider.GetRequiredService<ITicketStore>().StoreAsync(ticket);
            }
        }

        public async Task RenewAsync(string key, AuthenticationTicket ticket)
        {
            using (var scope = _serviceProvider.CreateScope())
            {
                await scope.ServiceProvider.GetRequiredService<ITicketStore>().RenewAsync(key, ticket);
            }
        }

        public async Task<AuthenticationTicket> RetrieveAsync(string key)
        {
            using (var scope = _serviceProvider.CreateScope())
            {
                return await scope.ServiceProvider.GetRequiredService<ITicketStore>().RetrieveAsync(key);
            }
        }

        public async Task RemoveAsync(string key)
        {
            using (var scope = _serviceProvider.CreateScope())
            {
                await scope.ServiceProvider.GetRequiredService<ITicketStore>().RemoveAsync(key);
            }
        }
    }
}
