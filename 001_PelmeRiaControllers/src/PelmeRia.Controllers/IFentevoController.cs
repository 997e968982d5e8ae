using PelmeRia.Definitions;
using Fentevo.FentevoLib.Utils;

namespace PelmeRia.Controllers
{
    /// <summary>
    /// What every controller driver offers its caller.
    /// </summary>
    public interface IFentevoController
    {
        void Add(FentevoData settings);
        void Connect();
        void Disconnect();
        FentevoData GetSettings();
        void SetData(ControllerSetDataOptions options, TaskProgress? progress = null);
        int FindCard(string code);
    }
}
