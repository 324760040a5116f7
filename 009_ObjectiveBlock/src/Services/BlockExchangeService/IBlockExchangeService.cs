namespace ObjectiveBlock.Services.BlockExchangeService
{
    /// <summary>
    /// A notification service needed when the objective block is changed.
    /// Since the objective block is not a part of the Microscope Software
    /// it does not inherit ICommon and can not use the Settings(Shared) service. 
    /// </summary>
    public interface IBlockExchangeService
    {
        /// <summary>
        /// Notifies the microscope UI upon an objective block exchange.
        /// </summary>
        void ExchangeBlock();
    }
}
