/*
 * Unit tests for the helper rules the posters rely on. They cover substring cutting and
 * case-insensitive matching in CrawlHelper, and JSON decoding into Hashtable and ArrayList. They
 * also cover reading and editing an HTML form through HousePostWebPage, and hashing, identifiers,
 * serialization and file-type checks in BxUtil. None of these classes start the sites.py server.
 */
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using baixing.api;
using HouseClient;
using Xunit;

namespace HouseClient.Tests
{
    public class CrawlHelperTests
    {
        [Fact]
        public void TrySubStringCutsBetweenMarkersAndLeavesResultWhenOneIsMissing()
        {
            // result starts non-empty so the failing cases can show it is left untouched.
            string result = "old";
            // TrySubString stops at the first closing marker after the first opening one, giving
            // "b" from "a(b)c(d)".
            Assert.True(CrawlHelper.TrySubString("a(b)c(d)", "(", ")", ref result));
            Assert.Equal("b", result);
            // TrySubString2 keeps nested parentheses: "f(g(x))" gives "g(x)", where stopping at
            // the first closing marker would give "g(x".
            Assert.True(CrawlHelper.TrySubString2("onc('a','b')", "(", ")", ref result));
            Assert.Equal("'a','b'", result);
            Assert.True(CrawlHelper.TrySubString2("f(g(x))", "(", ")", ref result));
            Assert.Equal("g(x)", result);

            result = "old";
            Assert.False(CrawlHelper.TrySubString("abc", "(", ")", ref result));
            Assert.False(CrawlHelper.TrySubString("a(bc", "(", ")", ref result));
            // Here the closing marker comes before the opening one, and that counts as a failure.
            Assert.False(CrawlHelper.TrySubString2("a)b(c", "(", ")", ref result));
            Assert.False(CrawlHelper.TrySubString(string.Empty, "(", ")", ref result));
            // None of the four failures wrote into result.
            Assert.Equal("old", result);
        }

        [Fact]
        public void MatchingIgnoresCaseAndRefusesEmptySides()
        {
            // EqualsString ignores case, and two nulls do not count as equal.
            Assert.True(CrawlHelper.EqualsString("SuZhou", "suzhou"));
            Assert.False(CrawlHelper.EqualsString("suzhou", "kunshan"));
            Assert.False(CrawlHelper.EqualsString(null, null));
            Assert.True(CrawlHelper.ContainsString("2室1厅1卫", "2室1厅"));
            Assert.True(CrawlHelper.ContainsString("ABC", "b"));
            // An empty search text is refused, although string.Contains would return true for it.
            Assert.False(CrawlHelper.ContainsString("写字楼名称", string.Empty));
            Assert.False(CrawlHelper.ContainsString(null, "a"));
        }

        [Fact]
        public void EscapesAndLengthAreHandled()
        {
            Assert.Equal("标题不能为空 x", CrawlHelper.ConvertUnionToGB2312("\\u6807\\u9898\\u4e0D\\u80fd\\u4e3a\\u7a7a x"));
            // SubString cuts to at most the given length and returns shorter text whole.
            Assert.Equal("abc", CrawlHelper.SubString("abcdef", 3));
            Assert.Equal("ab", CrawlHelper.SubString("ab", 3));
        }
    }

    public class JsonTests
    {
        [Fact]
        public void DecodesObjectsArraysAndValuesAndAnswersNullForOtherText()
        {
            // Numbers come back as double whatever their JSON form, so 2 compares equal to 2d; a
            // JSON null is stored under its key as null.
            Hashtable ht = (Hashtable)JSON.JsonDecode("{\"result\":[{\"id\":\"7\",\"n\":2,\"ok\":true,\"x\":null}]}");
            Hashtable first = (Hashtable)((ArrayList)ht["result"])[0];
            Assert.Equal("7", first["id"]);
            Assert.Equal(2d, first["n"]);
            Assert.Equal(true, first["ok"]);
            Assert.Null(first["x"]);
            // Empty text and an HTML error page both give null rather than an exception.
            Assert.Null(JSON.JsonDecode(string.Empty));
            Assert.Null(JSON.JsonDecode("<html>502</html>"));
        }
    }

    public class HousePostWebPageTests
    {
        /// <summary>
        /// The form holds one field of each kind; the input before the form lies outside it, and
        /// GetFieldByName returns null for it.
        /// </summary>
        private const string Html = "<p><input name='outside'></p><form action='save.asp'>"
            + "<select name='fit'><option value='1'>毛坯</option><option value='2'>简单装修</option><option value='3' selected>精装修</option></select>"
            + "<input type='radio' name='dfw' value='a' checked>城区 <input type='radio' name='dfw' value='b'>郊区 "
            + "<input type='checkbox' name='ss' value='k' checked>空调 <input type='checkbox' name='ss' value='r'>热水器 "
            + "<input type='checkbox' name='ss' value='w'>宽带 <input name='title' value='x'><input type='hidden' name='tsv' value='xcf'>"
            + "<textarea name='content'>旧</textarea></form>";

        private static List<string> Sent(HousePostWebPage page)
        {
            // Lists the fields the form would submit as name=value, in submission order.
            return page.GetPostFields().Select(f => f.Key + "=" + f.Value).ToList();
        }

        [Fact]
        public void ReadsTheFormsFieldsAndSendsCheckedBoxesOnly()
        {
            HousePostWebPage page = HousePostWebPage.Create(Html);
            Assert.Equal("save.asp", page.Form.GetAttributeString("action", string.Empty));
            // Unchecked radios and checkboxes are left out, the select sends its selected option's
            // value, and the hidden field is sent too.
            Assert.Equal(new[] { "fit=3", "dfw=a", "ss=k", "title=x", "tsv=xcf", "content=旧" }, Sent(page));
            Assert.Null(page.GetFieldByName("outside"));
        }

        [Fact]
        public void SelectsOptionsByTextOrByTheFallbackIndex()
        {
            HousePostWebPage page = HousePostWebPage.Create(Html);
            TextField fit = page.GetFieldByName("fit");
            // "简" matches part of an option's text, so the second option is chosen; with no match,
            // index 0 picks the first option, and -1 leaves the current choice as it is.
            page.SetSelectByText(fit.Ele, "简", 0);
            Assert.Equal("2", fit.FieldValue);
            page.SetSelectByText(fit.Ele, "豪华", 0);
            Assert.Equal("1", fit.FieldValue);
            page.SetSelectByText(fit.Ele, "豪华", -1);
            Assert.Equal("1", fit.FieldValue);
        }

        [Fact]
        public void ChecksRadiosAndCheckboxesByTheirFollowingText()
        {
            HousePostWebPage page = HousePostWebPage.Create(Html);
            TextField radio = page.GetFieldByName("dfw");
            // The radio whose following text matches is checked and the rest of its group cleared;
            // text that matches nothing falls back to index 0.
            page.SelectRadioByNextText(radio.Ele, "郊区", 0);
            Assert.Equal(new[] { false, true }, page.GetFieldsByName("dfw").Select(f => f.Checked));
            page.SelectRadioByNextText(radio.Ele, "开发区", 0);
            Assert.Equal(new[] { true, false }, page.GetFieldsByName("dfw").Select(f => f.Checked));

            TextField box = page.GetFieldByName("ss");
            // Without the last argument, matched boxes are checked in addition to those already
            // checked; with false, they replace the previous choice.
            page.SelectedCheckboxByNextText(box.Ele, new List<string> { "宽带" });
            Assert.Equal(new[] { true, false, true }, page.GetFieldsByName("ss").Select(f => f.Checked));
            page.SelectedCheckboxByNextText(box.Ele, new List<string> { "热水器" }, false);
            Assert.Equal(new[] { false, true, false }, page.GetFieldsByName("ss").Select(f => f.Checked));
            // The submitted fields follow the new checked state.
            Assert.Contains("ss=r", Sent(page));
            Assert.DoesNotContain("ss=k", Sent(page));
        }

        [Fact]
        public void SetsAddsAndRemovesFields()
        {
            HousePostWebPage page = HousePostWebPage.Create(Html);
            // Setting an existing field keeps its place, while a field that was removed and set
            // again is added at the end of the submitted order.
            page.SetFieldValue(page.GetFieldByName("title").Ele, "新标题");
            page.SetValue("content", "新");
            page.Remove("tsv");
            page.SetValue("tsv", "xcf9xcf");
            page.Remove("dfw");
            page.SetValue("dfw", "13");
            Assert.Equal(new[] { "fit=3", "ss=k", "title=新标题", "content=新", "tsv=xcf9xcf", "dfw=13" }, Sent(page));
        }
    }

    public class BxUtilTests
    {
        [Fact]
        public void HashesAndWritesIdentifiers()
        {
            // The digest is written as 32 lowercase hex characters.
            Assert.Equal("900150983cd24fb0d6963f7d28e17f72", BxUtil.GetMD5("abc"));
            // Identifiers use the 8-4-4-4-12 grouping, and two calls in a row give different
            // values.
            Assert.Matches("^[0-9a-e]{8}-[0-9a-e]{4}-[0-9a-e]{4}-[0-9a-e]{4}-[0-9a-e]{12}$", BxUtil.GetUUID());
            Assert.NotEqual(BxUtil.GetUUID(), BxUtil.GetUUID());
            Dictionary<string, object> data = new Dictionary<string, object> { { "from", 0 }, { "images", new List<string> { "/a.jpg" } } };
            // Dictionary2Json writes compact JSON in insertion order, and Dictionary2JsonFormat
            // gives the same text for this data.
            Assert.Equal("{\"from\":0,\"images\":[\"/a.jpg\"]}", BxUtil.Dictionary2Json(data));
            Assert.Equal(BxUtil.Dictionary2Json(data), BxUtil.Dictionary2JsonFormat(data));
        }

        [Fact]
        public void TellsTheFileTypeFromTheFirstTwoBytes()
        {
            string path = Path.GetTempFileName();
            // Each file holds only a few leading bytes; an unrecognized start throws
            // KeyNotFoundException instead of giving a default type.
            File.WriteAllBytes(path, new byte[] { 0x89, 0x50, 0x4E, 0x47 });
            Assert.Equal("PNG", BxUtil.CheckTrueFileName(path));
            File.WriteAllBytes(path, new byte[] { 255, 216, 255 });
            Assert.Equal("JPG", BxUtil.CheckTrueFileName(path));
            File.WriteAllBytes(path, new byte[] { 1, 2 });
            Assert.Throws<KeyNotFoundException>(() => BxUtil.CheckTrueFileName(path));
            File.Delete(path);
        }
    }
}
