/*
 * Reports use of an adapter component to the runtime as a "register-usage" action, using the
 * messaging service fetched once from the adapter factory, and returns a Task that completes when
 * the runtime replies.
 */
using GalnoDex.Net.Adapter.Interfaces;
using System;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;

namespace GalnoDex.Net.Adapter.Analytics
{
    class RegisterUsageImpl : IRegisterUsage, IAPIService
    {
        private IRuntimeAPIMessaging apiMessaging;

        public RegisterUsageImpl(IAdapterFactory adapterFactory)
        {
            apiMessaging = adapterFactory.GetInstance<IRuntimeAPIMessaging>();
        }

        public Task RegisterUsage(string componentName, string version)
        {
            var tcs = new TaskCompletionSource();

            var registerUsageObj = new JsonObject
            {
                {"type", "adapter-feature" },
                {"data", new JsonObject
                {
                    {"apiVersion", version},
                    {"componentName", componentName}
                }
                }
            };

            apiMessaging.SendAction("register-usage",
                registerUsageObj, ack =>
                {
                    tcs.SetResult();
                }, nack =>
                {
                    // A nack faults the returned task with the runtime's reason, while an ack
                    // completes it with no value.
                    tcs.SetException(new Exception(nack.GetReason()));
                }, this);

            return tcs.Task;
        }
    }
}
