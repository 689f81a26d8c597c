/*
 * WCF contract for the calls a client can make to the second-screen service: video-playing state,
 * per-device Uibc flag, display scale, loopback driver and log collection.
 */
using System.ServiceModel;

namespace Quavilor.SecondScreen.Wcf
{
    [ServiceContract]
    public interface ISecondScreenService
    {
        [OperationContract]
        bool IsVideoPlaying();

        [OperationContract]
        bool IsUibcEnabled(string deviceId);

        [OperationContract]
        void EnableUibc(string deviceId);

        /// <summary>
        /// The three IDs choose the display's registry subkey, and scaleIndex becomes its DpiValue,
        /// as the tests check.
        /// </summary>
        [OperationContract]
        void ChangeScaleRegistry(uint adapterIdLowPart, uint adapterIdHighPart, uint targetId, int scaleIndex);

        [OperationContract]
        void InstallLoopbackDriver();

        [OperationContract]
        void RemoveLoopbackDriver();

        [OperationContract]
        void CollectLogs();
    }
}
