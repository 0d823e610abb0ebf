using PellaRel.WPF.Common;
using Xunit;

namespace PellaRel.Tests.Wpf
{
    public class RelayCommandTests
    {
        /// <summary>
        /// A view's button runs its view model's command with the bound parameter, and is enabled
        /// as the view model's check says (the sidebar's MakeCallCommand works this way).
        /// </summary>
        [Fact]
        public void RelayCommand_PassesParameterAndAsksCanExecute()
        {
            string called = null;
            var command = new RelayCommand<string>(number => called = number, number => number.StartsWith("+"));

            Assert.True(command.CanExecute("+1 555 0100"));
            Assert.False(command.CanExecute("555 0100"));
            command.Execute("+1 555 0100");
            Assert.Equal("+1 555 0100", called);

            var ran = false;
            var plain = new RelayCommand(() => ran = true);
            Assert.True(plain.CanExecute(null));
            plain.Execute(null);
            Assert.True(ran);
        }
    }
}
