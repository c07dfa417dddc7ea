/*
 * HTTP verbs a REST client call may use: GET, POST, PUT.
 */
namespace LightComposer.Device.TriggerControl.TriggerRest
{
    public enum RestClientMethod
    {
        Get,
        Post,
        Put
    }
}
