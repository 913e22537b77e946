using System;
using System.Threading;
using System.Threading.Tasks;

namespace AlraNix.Domain.Extensions
{
    public static class TaskFactoryExtensions
    {
        /// <summary>
        /// Starts func on the pool under the principal of the calling thread.
        /// </summary>
        public static Task<TResult> StartNewImpersonated<TResult>(this TaskFactory factory, Func<TResult> func)
        {
            var principal = Thread.CurrentPrincipal;
            return factory.StartNew(() =>
            {
                Thread.CurrentPrincipal = principal;
                return func();
            });
        }
    }
}
