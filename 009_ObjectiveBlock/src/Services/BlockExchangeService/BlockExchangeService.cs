/*
 * Runs the objective block exchange as a modal wizard. Each ExchangeBlock call builds a fresh
 * BlockExchangeViewModel and BlockExchangeWindow from the stage device, the objective setting
 * names, the application settings and the services.
 */
using System.Collections.Immutable;
using MicroscopeCommon.Models.Settings;
using MicroscopeCommon.Services;
using ObjectiveBlock.Services.BlockExchangeService.BlockExchangeWindow;
using StageXYZ.Services.Devices;

namespace ObjectiveBlock.Services.BlockExchangeService;

public class BlockExchangeService(
    StageXYZDevice stageDevice,
    IImmutableList<string> availableObjectiveSettings,
    MicroscopeApplicationSettings applicationSettings,
    MicroscopeAppServices services) : IBlockExchangeService
{
    public void ExchangeBlock()
    {
        var viewModel = new BlockExchangeViewModel(stageDevice, availableObjectiveSettings, applicationSettings, services);
        var window = new BlockExchangeWindow.BlockExchangeWindow(viewModel);
        // ShowDialog blocks the caller until the window is closed.
        window.ShowDialog();
    }
}
