namespace AppServerComBridge.Tests
{
    using System.Runtime.InteropServices;
    using Xunit;

    public class AppServerComClientTests
    {
        [Fact]
        public void A_call_before_Set_Appserver_is_a_COMException()
        {
            AppServerComClient lCliente = new AppServerComClient();
            Assert.Throws<COMException>(() => lCliente.BuscarFechaServidor());
        }
    }
}
