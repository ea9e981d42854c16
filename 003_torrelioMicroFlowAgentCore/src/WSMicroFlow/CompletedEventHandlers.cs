using System.CodeDom.Compiler;
using System.Xml.Serialization;
using System.Web.Services;
using System.Web.Services.Protocols;

namespace torrelio.MicroFlow.Agent.Core.WSMicroFlow
{
    [GeneratedCodeAttribute("System.Web.Services", "4.6.1055.0")]
    public delegate void GetConfigCompletedEventHandler(object sender,
        GetConfigCompletedEventArgs e);

    [GeneratedCodeAttribute("System.Web.Services", "4.6.1055.0")]
    public delegate void ReturnCompletedEventHandler(object sender, ReturnCompletedEventArgs e);

    [GeneratedCodeAttribute("System.Web.Services", "4.6.1055.0")]
    public delegate void SendCompletedEventHandler(object sender, SendCompletedEventArgs e);
}
