/*
 * Maps a postcode range, given as start and end text, to the name of the state that range belongs
 * to.
 */
namespace MIROVIA.Services.LY.Model.API
{
    /// <summary>
    /// 邮编段所属州（T_BD_POSTCODE_STATE）
    /// </summary>
    public class PostcodeStateModel
    {
        public long? Id { get; set; }
        public string PostcodeStart { get; set; }
        public string PostcodeEnd { get; set; }
        public string StateName { get; set; }
    }
}
