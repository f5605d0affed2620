using MIROVIA.Services.LY.Model;

namespace MIROVIA.Services.LY.DAL
{
    /// <summary>
    /// 轨迹：派送订单所用部分
    /// </summary>
    public static partial class TrackDALHelper
    {
        /// <summary>
        /// 柜子添加轨迹：每个柜子一条，柜内每票运单一条
        /// </summary>
        public static bool AddContainerTrack(SupportTrackModel model, UserSession userSession)
        {
            return ContainerDALHelper.BacthAddContainerTrack(model, userSession);
        }
    }
}
