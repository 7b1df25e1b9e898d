namespace TelteRio.Core
{
    /// <summary>
    /// A pending stop order: side, remaining quantity and stop price.
    /// </summary>
    public struct StopOrderInfo { public bool IsBuy; public int RemainingQty; public double StopPrice; }
}
