/*
 * Chooses which SQL text OperacionesTramite runs; values are numbered explicitly, not by order.
 */
namespace WCF_VELMERA_SolvaLia.Utils
{
    public enum TipoOperacion
    {
        Insert = 2,
        Update = 3,
        Select = 1,
        Tasacion = 4,
        SelectTasacion = 5
    }
}
