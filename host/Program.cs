/*
 * Opens a WCF ServiceHost for TramitesMunicipales and, before opening it, adapts every operation
 * whose contract method returns Task<T> so that the reply carries a T. For each such operation it
 * rewrites the reply message's return type and attaches RespuestaDeTarea, which is both the
 * operation behavior and the invoker it installs. That invoker calls the method and blocks on the
 * Task's Result. Main opens the host, prints the first base address and sleeps forever so the
 * process keeps listening; tests call Abrir directly instead.
 */
using System;
using System.Reflection;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.ServiceModel.Dispatcher;
using System.Threading;
using System.Threading.Tasks;

namespace WCF_VELMERA_SolvaLia.Host
{
    /// <summary>
    /// Console host of the service under Mono's WCF, with the endpoint of Web.config (IIS hosts it on Windows).
    /// </summary>
    public static class Program
    {
        public static void Main()
        {
            var host = Abrir();
            // BaseAddresses[0] needs at least one base address configured for the service, or
            // indexing throws.
            Console.WriteLine("TramitesMunicipales escuchando en " + host.BaseAddresses[0]);
            Thread.Sleep(Timeout.Infinite);
        }

        public static ServiceHost Abrir()
        {
            var host = new ServiceHost(typeof(TramitesMunicipales));
            // Mono's WCF would send the Task itself as the reply of an operation returning Task<T>:
            // the reply carries T and the invoker waits for the Task's result.
            foreach (var endpoint in host.Description.Endpoints)
                foreach (var operacion in endpoint.Contract.Operations)
                {
                    // Only SyncMethod's return type is checked; for an operation returning
                    // Task<Resultado>, T is Resultado.
                    var tipo = operacion.SyncMethod.ReturnType;
                    if (tipo.IsGenericType && tipo.GetGenericTypeDefinition() == typeof(Task<>))
                    {
                        // Messages[1] is the reply message of the operation, index 0 being the
                        // request.
                        operacion.Messages[1].Body.ReturnValue.Type = tipo.GetGenericArguments()[0];
                        operacion.Behaviors.Add(new RespuestaDeTarea { Metodo = operacion.SyncMethod });
                    }
                }
            // The description changes above must come before Open, when behaviors are applied to
            // the dispatcher.
            host.Open();
            return host;
        }

        /// <summary>
        /// Acts as an operation behavior only to put itself in place of the default invoker; the
        /// other behavior hooks do nothing.
        /// </summary>
        class RespuestaDeTarea : IOperationBehavior, IOperationInvoker
        {
            public MethodInfo Metodo;

            public void ApplyDispatchBehavior(OperationDescription operacion, DispatchOperation despacho) { despacho.Invoker = this; }
            public void AddBindingParameters(OperationDescription operacion, BindingParameterCollection parametros) { }
            public void ApplyClientBehavior(OperationDescription operacion, ClientOperation cliente) { }
            public void Validate(OperationDescription operacion) { }

            /// <summary>
            /// One slot per parameter, so PlanoCatastro(idPredial) gets a one-element array.
            /// </summary>
            public object[] AllocateInputs() { return new object[Metodo.GetParameters().Length]; }
            /// <summary>
            /// Returning true makes the dispatcher call Invoke; InvokeBegin and InvokeEnd only
            /// throw.
            /// </summary>
            public bool IsSynchronous { get { return true; } }

            public object Invoke(object instancia, object[] entradas, out object[] salidas)
            {
                salidas = new object[0];
                // No operation here has out parameters, so salidas stays empty.
                var tarea = (Task)Metodo.Invoke(instancia, entradas);
                // Result is read by reflection because T is known only at run time; the getter
                // blocks this dispatch thread until the Task finishes.
                return tarea.GetType().GetProperty("Result").GetValue(tarea);
            }

            public IAsyncResult InvokeBegin(object instancia, object[] entradas, AsyncCallback callback, object estado) { throw new NotSupportedException(); }
            public object InvokeEnd(object instancia, out object[] salidas, IAsyncResult resultado) { throw new NotSupportedException(); }
        }
    }
}
