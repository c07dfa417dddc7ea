/*
 * Exposes individual device resources, each named by a hex string, as typed get and set calls over
 * one shared LaserRestClient. Setters start the asynchronous request without awaiting it, so they
 * return before the reply arrives. Getters block on Task.Result. Each Update method writes its
 * value, waits 250 ms, then writes three fixed values to other resources in a set order.
 */
using System.Threading;
using System.Threading.Tasks;

namespace LightComposer.Device.TriggerControl.TriggerRest
{
    /// <summary>
    /// Reads and writes trigger settings through the laser REST interface
    /// </summary>
    public class TriggerRestServices
    {
        private readonly LaserRestClient _restClient;

        public TriggerRestServices( LaserRestClient restClient)
        {
            _restClient = restClient;
        }
        public void SetRaUserSync()
        {
            // The constant 3 is serialized as the JSON body of the PUT.
            var response =  _restClient.GetResponseAsync<object>("0x53048300", RestClientMethod.Put, 3);
            response.ConfigureAwait(true);
        }
        public void SetPPControl(int message)
        {
            var response =  _restClient.GetResponseAsync<object>("0x5300D500", RestClientMethod.Put, message);
            response.ConfigureAwait(true);
        }
        public int GetPPControl()
        {
            // A failed request yields 0, because LaserRestClient substitutes a default int.
            Task<int> response = _restClient.GetResponseAsync<int>("0x5300D500", RestClientMethod.Get, null);
            return response.Result;
        }
        public void SetOSC_TLL_MUX(int message)
        {
            var response =  _restClient.GetResponseAsync<int>("0x0300AB00", RestClientMethod.Put, message);
            response.ConfigureAwait(true);
        }
        public void SetPP_ON_MUX(int message)
        {
            var response =  _restClient.GetResponseAsync<int>("0x0300AA00", RestClientMethod.Put, message);
            response.ConfigureAwait(true);
        }
        public void Set_Ra_MUX(int raDuration)
        {
            var response =  _restClient.GetResponseAsync<object>("0x0300A900", RestClientMethod.Put, raDuration);
            response.ConfigureAwait(true);
        }
        public int ReadRaDelay()
        {
            // Scales the raw value by 15, so a stored 4 returns 60; a failed read returns 0.
            return _restClient.GetResponseAsync<int>("0x5304A900", RestClientMethod.Get, null).Result*15;
        }
        public int ReadRaWidth()
        {
            return _restClient.GetResponseAsync<int>("0x5304AA00", RestClientMethod.Get, null).Result * 15;
        }
        public void UpdateRaDelay(int raDuration)
        {
            var response = _restClient.GetResponseAsync<object>("0x5304A900", RestClientMethod.Put, raDuration);
            response.ConfigureAwait(true);  
            // Blocks the calling thread for 250 ms after starting the write. The three follow-up
            // writes are then started one after another without waiting for each other's replies.
            Thread.Sleep(250);
            SetOSC_TLL_MUX(11);
            SetPP_ON_MUX(60);
            Set_Ra_MUX(33);
        }

        public void UpdateRaWidth(int raWidth)
        {
            var response = _restClient.GetResponseAsync<object>("0x5304AA00", RestClientMethod.Put, raWidth);
            response.ConfigureAwait(true);
            Thread.Sleep(250);
            SetOSC_TLL_MUX(11);
            SetPP_ON_MUX(60);
            Set_Ra_MUX(33);
        }

        /// <summary>
        /// Returns 0 when the request fails, the same as the other getters.
        /// </summary>
        public int ReadExternalAttenuator()
        {
            Task<int> response = _restClient.GetResponseAsync<int>("0x03000700", RestClientMethod.Get, null);
            return response.Result;
        }
    }
}
