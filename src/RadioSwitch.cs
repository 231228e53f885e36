/*
 * Tracks one Windows radio of a given kind, exposes its state as a RadioView and raises Changed
 * whenever that view is set. Start must run first: it asks for radio access, takes the first radio
 * of the kind and subscribes to its state events. Toggle flips that radio between On and Off.
 * State events are marshalled through the dispatcher to Update. The disposed flag stops Changed
 * from firing after Dispose.
 */
#nullable enable
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Threading;
using Windows.Devices.Radios;

namespace ClearDesk
{
    internal sealed partial class RadioSwitch : IDisposable
    {
        readonly RadioKind kind;
        readonly Dispatcher dispatcher;
        /// <summary>
        /// Null until Start finds a matching radio; while it is null, Toggle returns an error
        /// message.
        /// </summary>
        Radio? radio;
        bool disposed;
        public event Action Changed;

        public RadioView View { get; private set; }

        public RadioSwitch(RadioKind k, Dispatcher d)
        {
            kind = k;
            dispatcher = d;
            // Stays Loading until Start settles on Denied, Missing, On, Off or Disabled.
            View = RadioView.Loading;
        }

        public async Task Start()
        {
            try
            {
                var access = await Radio.RequestAccessAsync().AsTask();
                if (access != RadioAccessStatus.Allowed)
                {
                    View = RadioView.Denied;
                    Raise();
                    return;
                }
                var radios = await Radio.GetRadiosAsync().AsTask();
                if (disposed) return;   // the window closed while the radios were listed
                // Only the first radio of the requested kind is used.
                radio = radios.FirstOrDefault(r => r.Kind == kind);
                if (radio == null)
                {
                    View = RadioView.Missing;
                    Raise();
                    return;
                }
                radio.StateChanged += OnState;
                Update();
            }
            catch (Exception ex)
            {
                Program.Log(ex);
                View = RadioView.Missing;
                Raise();
            }
        }

        void OnState(Radio sender, object args)
        {
            // BeginInvoke queues Update on the dispatcher's thread without waiting; Update's
            // disposed check makes calls still queued after Dispose do nothing.
            dispatcher.BeginInvoke(new Action(Update));
        }

        void Update()
        {
            if (disposed || radio == null) return;
            // Unknown and Disabled radio states both show as Disabled.
            View = radio.State switch
            {
                RadioState.On => RadioView.On,
                RadioState.Off => RadioView.Off,
                _ => RadioView.Disabled,
            };
            Raise();
        }

        void Raise()
        {
            if (!disposed) Changed?.Invoke();
        }

        /// <summary>
        /// Stops following the radio; state events still queued on the dispatcher then do nothing.
        /// </summary>
        public void Dispose()
        {
            if (disposed) return;
            disposed = true;
            if (radio != null) radio.StateChanged -= OnState;
        }

        /// <returns>失败原因；null 表示已发出请求</returns>
        public async Task<string> Toggle()
        {
            if (radio == null)
                return View == RadioView.Denied ? "ClearDesk 没有控制无线电的权限。" : "未找到可控制的适配器。";
            try
            {
                // Any state other than On requests On, so a Disabled radio is also asked to turn
                // on.
                var want = radio.State == RadioState.On ? RadioState.Off : RadioState.On;
                var status = await radio.SetStateAsync(want).AsTask();
                // Only the two denial statuses count as failure; any other status, including
                // Unspecified, refreshes the view and returns null.
                if (status == RadioAccessStatus.DeniedByUser || status == RadioAccessStatus.DeniedBySystem)
                {
                    View = RadioView.Denied;
                    Raise();
                    return "Windows 拒绝了切换请求（权限或飞行模式）。";
                }
                // Refreshes View at once instead of waiting for the StateChanged event.
                Update();
                return null;
            }
            catch (Exception ex)
            {
                Program.Log(ex);
                return "切换失败：" + ex.Message;
            }
        }
    }
}
