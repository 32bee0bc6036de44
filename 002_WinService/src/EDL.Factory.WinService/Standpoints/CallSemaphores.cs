/*
 * Holds a nullable GccId and FolderId with a comment, set once through the constructor as public
 * fields.
 */
namespace EDL.Factory.WinService
{
    public class CallSemaphores
    {

        public long? GccId;
        public long? FolderId;
        public string Comment;
      
        public CallSemaphores(long? gccId, long? folderId, string comment)
        {
            GccId = gccId;
            FolderId = folderId;
            Comment = comment;
        }


    }
}
