/*
 * Starts the floating report display after installing global error logging. It parses the
 * command-line request, decides whether this copy may start, and then settles which process owns
 * the copy key. A later launch hands its arguments to the running owner. Otherwise this process
 * becomes the owner, kills older processes of the same executable, starts the server and runs the
 * form.
 */
using PmsRuntimeDiagnostics;

namespace PmsCustomTopmostDisplay
{
    internal static class Program
    {
        [STAThread]
        private static void Main(string[] args)
        {
            RuntimeGlobalErrorHandler.Initialize();
            // CatchException sends UI-thread exceptions to the ThreadException handler, which logs
            // them. This must be set before any form is created.
            Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
            Application.ThreadException += (_, eventArgs) => RuntimeGlobalErrorHandler.Log(eventArgs.Exception, "WinForms.Application.ThreadException");

            try
            {
                Run(args);
            }
            catch (Exception ex)
            {
                RuntimeGlobalErrorHandler.Log(ex, "FlotingReportSystem.Main");
                // The exception is rethrown after logging, so the process still fails.
                throw;
            }
        }

        private static void Run(string[] args)
        {
            var request = CustomDisplayRequest.Parse(args);
            if (!ShouldStart(request))
            {
                return;
            }

            // The using keeps ownership of the copy key until Application.Run returns.
            using var instanceCoordinator = CreateSingleInstanceCoordinator(args, request.CopyKey);
            // A non-owner has already tried to forward its arguments, so it just exits.
            if (!instanceCoordinator.IsFirstInstance)
            {
                return;
            }

            // A close request that ends up as owner has no running display to close.
            if (request.CloseRequested)
            {
                return;
            }

            // 没有第二个程序正常工作，于是kill掉所有旧实例
            SingleInstanceCoordinator.KillOtherInstancesForCurrentExecutable();

            ApplicationConfiguration.Initialize();

            var form = new FlotingReportSystemForm(request, isSingleInstanceOwner: true);
            // The server is started before the initial request is applied, so later launches reach
            // ApplyRequestDelayed.
            instanceCoordinator.StartServer(form.ApplyRequestDelayed);
            form.BeginApplyInitialRequest();
            Application.Run(form);
        }

        private static SingleInstanceCoordinator CreateSingleInstanceCoordinator(string[] args, string copyKey)
        {
            var coordinator = new SingleInstanceCoordinator(copyKey);
            if (coordinator.IsFirstInstance)
            {
                return coordinator;
            }

            if (coordinator.TrySendToFirstInstance(args))
            {
                return coordinator;
            }

            // If forwarding fails, the handle is released, other processes of this executable are
            // killed and, after 300 ms, ownership is tried once more. A second failure is ignored.
            coordinator.Dispose();
            SingleInstanceCoordinator.KillOtherInstancesForCurrentExecutable();
            Thread.Sleep(300);

            var retryCoordinator = new SingleInstanceCoordinator(copyKey);
            if (!retryCoordinator.IsFirstInstance)
            {
                retryCoordinator.TrySendToFirstInstance(args);
            }

            return retryCoordinator;
        }

        /// <summary>
        /// 复制继续时自动关闭浮动表格：复制B不自动启动
        /// </summary>
        private static bool ShouldStart(CustomDisplayRequest request)
        {
            // Copy A starts for any request. For example, B without a close request starts only if
            // the stored open state for B is true.
            if (!request.CopyKey.Equals("B", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            if (request.CloseRequested)
            {
                return true;
            }

            var memoryStore = new PmsCustomTopmostDisplay.Memory.FlotingMemoryStore();
            return memoryStore.ReadFlotingDisplayOpenState("B");
        }

    }
}
