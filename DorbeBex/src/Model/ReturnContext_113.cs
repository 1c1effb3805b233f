/*
 * Shape of a JSON reply with a COMMAND string and a PARAM object holding two string arrays, fids
 * and ids.
 */
namespace DorbeBex.Model
{
    /// <summary>
    /// URL返回的人脸库
    /// </summary>
    public class ReturnContext_113
    {
        public string COMMAND { get; set; }
        public ReturnContext_113_List PARAM { get; set; }
    
    }

    public class ReturnContext_113_List
    {
        public string[] fids { get; set; }
        public string[] ids { get; set; }
    }
}
