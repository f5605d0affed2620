using MIROVIA.Services.LY.Model;

namespace MIROVIA.Services.LY.DAL
{
    public static partial class TrackDALHelper
    {
        /// <summary>
        /// 柜子添加轨迹：柜子及柜内运单各一条（ContainerDALHelper.BacthAddContainerTrack）
        /// </summary>
        public static bool AddContainerTrack(SupportTrackModel supportTrackModel, UserSession userSession)
        {
            return ContainerDALHelper.BacthAddContainerTrack(supportTrackModel, userSession);
        }
    }
}
