/*
 * Holds, as static read-only strings, the login, sale and rent listing, estate autocomplete and
 * image upload addresses for a second property site. The two image addresses are templates whose
 * {0} and {1} placeholders are filled by string.Format.
 */
namespace HouseClient
{
    public class MysupaConfig
    {
        public static readonly string SupaLoginUrl = "http://u.mysupa.com/login/";
        public static readonly string SupaSellUrl = "http://admin.mysupa.com/evoprop/createPropJournalInit.do?salesType=S";
        public static readonly string SupaRentUrl = "http://admin.mysupa.com/evoprop/createPropJournalInit.do?salesType=R";
      
        public static readonly string GetXiaoquUrl = "http://admin.mysupa.com/script/util/call/plaincall/ajaxComm.getAutoCompleteList.dwr";

        public static readonly string SupaUploadImageUrl = "http://admin.mysupa.com/propertyNew/uploadPic2.do?type={0}&journalId=0";
        public static readonly string SupaUploadBigImageUrl = "http://admin.mysupa.com/propertyNew/compressPic.do?title={0}&flag=1&path={1}";
    }
}
