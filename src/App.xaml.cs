using System;
using System.Windows;

namespace Pidief
{
    public partial class App : Application
    {
        /// <summary>업데이트한 새 판이 --updated 로 켜졌을 때 true.</summary>
        public static bool JustUpdated;

        protected override void OnStartup(StartupEventArgs e)
        {
            JustUpdated = Array.IndexOf(e.Args, UpdateService.UpdatedArg) >= 0;
            base.OnStartup(e);
        }
    }
}
