// Stand-in for the push platform's OAuth and push server: an HttpListener on 127.0.0.1.
namespace PushServer
{
    public class PushServer
    {
    }
}
