using ALVERIX.VketCloudSDK.Pipeline;

namespace ALVERIX.VketCloudSDK.Builder.Components
{
    /// <summary>
    /// The camera of the world. The properties are keyed as the "camera" section of a settings
    /// JSON (the lower-cased property name) and stand for the fields of cameraSetting.
    /// </summary>
    public class WorldCameraSetting
    {
        public float raycastmaxdistance;
        public CameraChunk cameraSetting = new CameraChunk();

        [JsonableProperty]
        public float TpsNearOffsetY { get => cameraSetting.tpsnearoffsety; set => cameraSetting.tpsnearoffsety = value; }

        [JsonableProperty]
        public float TpsFarOffsetY { get => cameraSetting.tpsfaroffsety; set => cameraSetting.tpsfaroffsety = value; }

        [JsonableProperty]
        public bool Smoothing { get => cameraSetting.smoothing; set => cameraSetting.smoothing = value; }

        [JsonableProperty]
        public float PhotoRadius { get => cameraSetting.photoradius; set => cameraSetting.photoradius = value; }

        [JsonableProperty]
        public float TpsPitchMaxAngle { get => cameraSetting.tpspitchmaxangle; set => cameraSetting.tpspitchmaxangle = value; }

        [JsonableProperty]
        public float TpsMaxDistance { get => cameraSetting.tpsmaxdistance; set => cameraSetting.tpsmaxdistance = value; }

        [JsonableProperty]
        public string DefaultTpsAdjustType { get => cameraSetting.defaulttpsadjusttype; set => cameraSetting.defaulttpsadjusttype = value; }
    }
}
