#!/usr/bin/env python3
"""Stand-in for the audiobook sites, for tests and the example only (not part of the library).

An HTTP proxy on 127.0.0.1:18080 that serves, from the small catalogue in catalogue.json, the
pages of every site host the adapters fetch, in the markup each adapter's patterns read and in
the site's encoding. Plain http requests arrive with absolute URLs; https ones arrive as CONNECT
and are answered over TLS with the certificate that with-stubs makes (argv: cert.pem key.pem).
`sites.py --https-hosts` prints the hosts that certificate must name. Any other host or path
gets 404. Rules of the catalogue's link branches, by chapter number n: Ting55 answers ourl for
odd n and only url for even n; Ting56 gives a direct ":82" link for odd n and a "tc" one for
even n, whose player endpoint answers 404 for a chapter the catalogue marks "gone"; Ting89
gives an absolute link for odd n and one resolved by iOS.php for even n.
"""
import json
import math
import os
import re
import ssl
import sys
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, quote, quote_plus, unquote_plus, urlsplit

PORT = 18080
HERE = os.path.dirname(os.path.abspath(__file__))
with open(os.path.join(HERE, "catalogue.json"), encoding="utf-8") as f:
    CATALOGUE = json.load(f)
BOOKS = {b["id"]: b for b in CATALOGUE}
GB = "gb2312"


def search(keyword):
    return [b for b in CATALOGUE if keyword and keyword in b["title"]]


def paged(keyword, size, page):
    """The books of one page of the keyword's matches, and the page count."""
    found = search(keyword)
    page = max(int(page or 1), 1)
    return found[(page - 1) * size:page * size], math.ceil(len(found) / size), page


def book(bid):
    return BOOKS.get(int(bid)) if str(bid).isdigit() else None


def chapter(bid, n):
    b = book(bid)
    return b["chapters"][int(n) - 1] if b and str(n).isdigit() and 1 <= int(n) <= len(b["chapters"]) else None


def html(lines, charset):
    page = "<html><head><meta charset=\"%s\"></head><body>\r\n%s\r\n</body></html>" % (charset, "\r\n".join(lines))
    return 200, "text/html; charset=" + charset, page.encode(charset)


def js(data):
    return 200, "application/json; charset=utf-8", json.dumps(data, ensure_ascii=False).encode("utf-8")


def qs(query, encoding="utf-8"):
    return {k: v[0] for k, v in parse_qs(query, keep_blank_values=True, encoding=encoding).items()}


def chapter_list(b, item):
    return [item.format(id=b["id"], n=n, t=c["title"]) for n, c in enumerate(b["chapters"], 1)]


def pingshu8(method, path, query, form, headers):
    m = re.fullmatch(r"/ml/(\d+)\.html", path)
    if path == "/search/1.asp":
        q = qs(query, GB)
        books, pages, page = paged(q.get("keyword"), 25, q.get("page"))
        items = ["<li><a href=\"../ml/%d.html\">%s<span class='peo'>%s</span></a></li>" % (b["id"], b["title"], b["announcer"]) for b in books]
        return html(["<ul class=\"list\">"] + items + ["</ul>", "<div class=\"page\">%d/%d页</div>" % (page, pages)], GB)
    if m and book(m[1]):
        b = book(m[1])
        link = "<a href=\"../search/1.asp?keyword=%s\">%s</a>"
        author = link % (quote_plus(b["author"], encoding=GB), b["author"]) if b["id"] % 2 else b["author"]
        return html(["<div class=\"bookimg\"><img src=\"/Pic/%d.jpg\" alt=\"%s\"></div>" % (b["cover"], b["title"]),
                     "<h2 class=\"bookname\">%s</h2>" % b["title"],
                     "<div>播讲：<span>%s </span>　作者：<span>%s </span></div>" % (link % (quote_plus(b["announcer"], encoding=GB), b["announcer"]), author),
                     "<div class=\"book_intro\"><p>%s</p></div>" % b["summary"], "<ul>"]
                    + chapter_list(b, "<li><a href=\"/mp/{id}{n:02d}.html\">{t}</a></li>") + ["</ul>"], GB)
    m = re.fullmatch(r"/path_(\d+)(\d\d)\.html", path)
    if m and chapter(m[1], m[2]):
        return js({"urlpath": chapter(m[1], m[2])["link"].replace(".mp3", ".flv")})


def ting55(method, path, query, form, headers):
    m = re.fullmatch(r"/search/([^/]*)/page/(\d+)", path)
    if m:
        keyword = unquote_plus(m[1])
        books, pages, page = paged(keyword, 20, m[2])
        mark = "<span style=\"color:red;\">%s</span>" % keyword
        items = ["<a href=\"/book/%d\"><dl><dt><img src=\"https://m.ting55.com/pic/%d.jpg!75\" alt=\"%s\" width=\"75\" height=\"100\"></dt>"
                 "<dd><h3>%s</h3><p>作者：%s</p><p>播音：%s</p><p>状态：%s</p></dd></dl></a>"
                 % (b["id"], b["cover"], b["title"], b["title"].replace(keyword, mark), b["author"], b["announcer"], b["status"]) for b in books]
        return html(["<div class=\"list\">"] + items + ["</div>", "<div class=\"page\"><span>页次 %d/%d</span></div>" % (page, pages)], "utf-8")
    m = re.fullmatch(r"/book/(\d+)", path)
    if m and book(m[1]):
        b = book(m[1])
        return html(["<div class=\"bimg\"><img width=\"120\" height=\"160\" src=\"https://m.ting55.com/pic/%d.jpg!120\" alt=\"%s\"/></div>" % (b["cover"], b["title"]),
                     "<div class=\"binfo\"><h1>%s</h1><p>类型：%s</p><p>作者：%s</p><p>播音：<span class=\"bys\"><a href=\"/byy/%s\" class=\"by\">%s</a></span></p>"
                     "<p>时间：2024-05-01 08:00:00</p><p>状态：%s</p></div>" % (b["title"], b["category"], b["author"], b["announcer"], b["announcer"], b["status"]),
                     "<div class=\"intro\"><p>%s</p></div>" % b["summary"], "<div class=\"plist\">"]
                    + chapter_list(b, "<a class=\"f\" href=\"/book/{id}-{n}\">{n}</a>") + ["</div>"], "utf-8")


def ting55_glink(method, path, query, form, headers):
    if method == "POST" and path == "/glink":
        c = chapter(form.get("bookId"), form.get("page"))
        if not c:
            return js({"status": -1, "ourl": "", "url": ""})
        odd = int(form["page"]) % 2
        return js({"status": 1, "ourl": c["link"] if odd else "", "url": "" if odd else c["link"]})


def ting56(method, path, query, form, headers):
    if path == "/search.asp":
        q = qs(query, GB)
        books, pages, page = paged(q.get("searchword"), 30, q.get("page"))
        items = ["<div class=\"list-ov-tw\"><div class=\"list-ov-t\"><a href=\"/mp3/%d.html\"><img src=\"css/b_g.gif\" original=\"http://m.ting56.com/pic/%d.jpg\" width=\"75\" height=\"100\"></a></div>"
                 "<div class=\"list-ov-w\"><span class=\"bt\"><a href=\"/mp3/%d.html\">%s</a></span><span class=\"zz\">作者：%s</span><span class=\"zz\">播音：%s</span><span class=\"nr\">%s</span></div></div>"
                 % (b["id"], b["cover"], b["id"], b["title"], b["author"], b["announcer"], b["summary"]) for b in books]
        return html(items + ["<ul><li id='page_num1' class=\"page_num\" >%d/%d</li></ul>" % (page, pages)], GB)
    m = re.fullmatch(r"/mp3/(\d+)\.html", path)
    if m and book(m[1]):
        b = book(m[1])
        link = "<a href=\"/search.asp?searchword=%s\">%s</a>&nbsp;&nbsp;"
        last = len(b["chapters"])
        return html(["<div class=\"list-ov-tw\"><div class=\"list-ov-t\"><img src=\"http://m.ting56.com/pic/%d.jpg\" width=\"75\" height=\"100\"></div><div class=\"list-ov-w\">"
                     "<span class=\"bt\"><a href=\"/mp3/%d.html\">%s</a></span><span class=\"zz\">分类：<a href=\"/book/1.html\">%s</a></span><span class=\"zz\">作者：%s</span>"
                     "<span class=\"zz\">主播：%s</span><span class=\"zz\">最新章节：<a href=\"/video/%d-0-%d.html\">%s</a></span></div></div>"
                     % (b["cover"], b["id"], b["title"], b["category"], link % (quote_plus(b["author"], encoding=GB), b["author"]),
                        link % (quote_plus(b["announcer"], encoding=GB), b["announcer"]), b["id"], last, b["chapters"][-1]["title"]),
                     "<div class=\"book_intro\"><b>%s有声小说简介：</b>%s</div>" % (b["title"], b["summary"]), "<ul>"]
                    + chapter_list(b, "<li><a title='{t}' href='/video/{id}-0-{n}.html' target=\"_blank\">{t}</a></li>") + ["</ul>"], GB)
    m = re.fullmatch(r"/video/(\d+)-\d+-(\d+)\.html", path)
    if m and chapter(m[1], m[2]):
        n = int(m[2])
        if n % 2:
            parts = urlsplit(chapter(m[1], n)["link"])
            data = "%s://%s:82%s&%d&mp3" % (parts.scheme, parts.netloc, parts.path, n)
        else:
            data = "yousheng/%s/%d&%d&tc" % (m[1], n, n)
        coded = "".join("*%d" % ord(ch) for ch in data)
        return html(["<script>var datas=(FonHen_JieMa('%s').split('&'));var datas2 = '';</script>" % coded], GB)
    if method == "POST" and path == "/fonhen_player/tingchina.php":
        m = re.fullmatch(r"yousheng/(\d+)/play_\1_(\d+)\.htm", form.get("url", ""))
        referer = re.fullmatch(r"http://m\.ting56\.com/video/(\d+)-\d+-(\d+)\.html", headers.get("Referer", ""))
        c = chapter(m[1], m[2]) if m else None
        if c and c.get("gone"):
            return 404, "text/plain", b"not found"
        if c and referer and referer.groups() == m.groups():
            return js({"status": 1, "url": c["link"]})
        return js({"status": 0, "url": ""})


def book_info_page(b, cover, chapter_href):
    """The book page layout that Ting89 and tingzh share."""
    return ["<div class=\"bookimg\"><img src=\"%s\"></div>" % cover, "<h2 class=\"bookname\">%s</h2>" % b["title"],
            "<div>作者：<span>%s</span></div>" % b["author"], "<div>播音：<span>%s</span></div>" % b["announcer"],
            "<div>状态：<span>%s</span></div>" % b["status"], "<div class=\"book_intro\">%s</div>" % b["summary"], "<ul>"] \
        + chapter_list(b, "<li><a title='{t}' href='" + chapter_href + "' target=\"_self\">{t}</a></li>") + ["</ul>"]


def bookbox(b, cover, author):
    return ("<div class=\"bookbox\" bookid=\"%d\"><div class=\"bookimg\"><img src=\"%s\" orgsrc=\"%s\"></div><div class=\"bookinfo\">"
            "<h4 class=\"bookname\">%s</h4><div class=\"author\">作者：%s&nbsp;%s播音:%s</div><div class=\"cl0\"></div>"
            "<div class=\"update\"><span>状态：</span>%s</div><div class=\"intro_line\"><span>简介：</span>%s</div></div></div>") % (
        b["id"], cover[0], cover[1], b["title"], author[0], author[1], b["announcer"], b["status"], b["summary"])


def ting89(method, path, query, form, headers):
    cover = "http://cdn1.tinggs.com/pic/upload/2024-5/%d.jpg"
    if path == "/search.asp":
        q = qs(query, GB)
        books, pages, page = paged(q.get("searchword"), 12, q.get("page"))
        items = [bookbox(b, ("http://cdn1.tinggs.com/pic/dc.gif", cover % b["cover"]), (b["author"], "&nbsp;&nbsp;")) for b in books]
        return html(items + ["<div class=\"page\"><a href=\"/search.asp?page=%d\">下一页</a>页次 %d/%d</div>" % (page + 1, page, pages)], GB)
    m = re.fullmatch(r"(\d+)\.html", query)
    if path == "/book/" and m and book(m[1]):
        b = book(m[1])
        return html(book_info_page(b, cover % b["cover"], "/playbook/?{id}-0-{n}.html"), GB)
    m = re.fullmatch(r"(\d+)-\d+-(\d+)\.html", query)
    if path == "/playbook/" and m and chapter(m[1], m[2]):
        n, link = int(m[2]), chapter(m[1], m[2])["link"]
        if n % 2:
            data = "%s&%s&mp3" % (quote(link, safe=":/", encoding=GB), n)
        else:
            parts = urlsplit(link)
            data = "%s&%s&%s" % (quote(parts.path[1:], encoding=GB), n, parts.netloc)
        return html(["<script>var datas=(\"%s\".split(\"&\"));</script>" % data], GB)


def ting89_down(method, path, query, form, headers):
    if path == "/ting89/js/play/iOS.php":
        q = qs(query, GB)
        link = "http://%s/%s" % (q.get("from"), q.get("id"))
        if any(c["link"] == link for b in CATALOGUE for c in b["chapters"]):
            return html(["<audio controls><source src=\"%s\" type=\"audio/mpeg\"></audio>" % link], GB)
        return html(["<p>no such file</p>"], GB)


def tingchina_www(method, path, query, form, headers):
    if path == "/search1.asp":
        books = search(qs(query, GB).get("keyword"))
        items = ["<li%s><a href=\"yousheng/disp_%d.htm\" style=\"color:blue;\">%s</a>(%d)</li>"
                 % (" style=\"background-color:#F3F3F3;\"" if i % 2 else "", b["id"], b["title"], b["heat"]) for i, b in enumerate(books)]
        return html(["<ul class=\"list\">"] + items + ["</ul>"], GB)


def tingchina_m(method, path, query, form, headers):
    m = re.fullmatch(r"/detail_(\d+)\.htm", path)
    if m and book(m[1]):
        b = book(m[1])
        return html(["<dl><dt><img src=\"http://www.tingchina.com/cover/yousheng/%s.gif\" ></dt>" % b["title"],
                     "<dd><p class=\"f8\">作者：%s</p><p class=\"f8\">播音：%s</p><p class=\"f8\">状态：%s</p></dd></dl>" % (b["author"], b["announcer"], b["status"]),
                     "<p class=\"f8 border-bottom padding11\">%s</p>" % b["summary"],
                     "<div class=\"list\"><a href=\"detailplay_%d_1.htm\">开始试听</a>" % b["id"]]
                    + chapter_list(b, "<a href=\"detailplay_{id}_{n}.htm\">{t}</a>") + ["</div>"], GB)
    m = re.fullmatch(r"/detailplay_(\d+)_(\d+)\.htm", path)
    if m and chapter(m[1], m[2]):
        scheme, rest = chapter(m[1], m[2])["link"].split("://", 1)
        return html(["<script>jwplayer(\"player\").setup({file: \"%s://%s\",width: \"100%%\"});</script>" % (scheme, rest.replace("/", "\\/"))], GB)


def tingshu520_www(method, path, query, form, headers):
    if path == "/search.asp":
        q = qs(query, GB)
        books, total = paged(q.get("searchword"), 10, q.get("page"))[0], len(search(q.get("searchword")))
        items = ["<li><dl><dt class=\"pic\"><a href=\"/book/book%d.html\" target=\"_blank\">\r\n  <span class=\"Videopy\"></span><img src=\"/pic/uploadimg/2024-5/%d.jpg\" class=\"pics2\" alt=\"%s\" /></a></dt>\r\n"
                 "  <dd class=\"bt\"><h2><a href=\"/book/book%d.html\" title=\"%s\">%s</a></h2>%d<b>℃</b></dd>\r\n"
                 "  <dd><span class=\"l\">类型：<a href=\"/list/1.html\">%s</a></span><span class=\"r\"> 地区：</span></dd>\r\n"
                 "  <dd>主演：%s</dd>\r\n  <dd>星级：5</dd></dl></li>"
                 % (b["id"], b["cover"], b["title"], b["id"], b["title"], b["title"], b["heat"], b["category"], b["announcer"]) for b in books]
        return html(["<ul class=\"list\">"] + items + ["</ul>", "<div class=\"page\">共 %d 条</div>" % total], GB)
    m = re.fullmatch(r"/book/book(\d+)\.html", path)
    if m and book(m[1]):
        b = book(m[1])
        label = "<span class=\"l1\"><strong>%s：</strong><a href=\"/search.asp?searchword=%s\">%s</a>&nbsp;&nbsp;</span>"
        return html(["<div class=\"book\"><dl><dt class=\"pic\"><img src=\"/pic/uploadimg/2024-5/%d.jpg\" class=\"pics3\"  alt=\"%s\" /></dt>" % (b["cover"], b["title"]),
                     "<dd>" + label % ("作&nbsp;&nbsp;&nbsp;&nbsp;者", quote(b["author"], encoding=GB), b["author"]),
                     label % ("播&nbsp;&nbsp;&nbsp;&nbsp;讲", quote(b["announcer"], encoding=GB), b["announcer"]),
                     "<span class=\"l\"><strong>状&nbsp;&nbsp;&nbsp;&nbsp;态：</strong>%s</span></dd></dl>" % b["status"],
                     "<div class=\"intro\">内容简介</div><p>%s<p></div>" % b["summary"]], GB)
    m = re.fullmatch(r"/playdata/(\d+)/(\d+)\.js", path)
    if m and book(m[2]) and int(m[2]) % 256 == int(m[1]):
        entries = ",".join("'%s'" % json.dumps("%s$%s-0-%d$mp3" % (c["title"], m[2], n))[1:-1] for n, c in enumerate(book(m[2])["chapters"], 1))
        return 200, "application/javascript; charset=gb2312", ("var VideoListJson=[['520tingshu',[%s]]],urlinfo='http://m.520tingshu.com/video/?';" % entries).encode(GB)


def tingshu520_m(method, path, query, form, headers):
    m = re.fullmatch(r"(\d+)-\d+-(\d+)\.html", query)
    if path == "/video/" and m and chapter(m[1], m[2]):
        return html(["<script>var vinfo={\"url\":%s}</script>" % json.dumps(chapter(m[1], m[2])["link"]).replace("/", "\\/")], GB)


def tingzh(method, path, query, form, headers):
    cover = "https://www.tingzh.com/uploads/allimg/202405/%d.jpg"
    if path == "/search.php":
        q = qs(query)
        books, pages, page = paged(q.get("searchword"), 12, q.get("page"))
        items = [bookbox(b, ("/templets/m/images/dc.jpg", cover % b["cover"]),
                         ("<a href='/search.php?searchword=%s'>%s</a>" % (quote(b["author"]), b["author"]), "\u00a0\u00a0\u00a0")) for b in books]
        return html(items + ["<div class=\"page\"><a href=\"/search.php?page=%d\">下一页</a>页次 %d/%d</div>" % (page + 1, page, pages)], "utf-8")
    m = re.fullmatch(r"/book/(\d+)\.html", path)
    if m and book(m[1]):
        b = book(m[1])
        return html(book_info_page(b, cover % b["cover"], "/play/{id}-0-{n}.html"), "utf-8")
    m = re.fullmatch(r"/play/(\d+)-\d+-(\d+)\.html", path)
    if m and chapter(m[1], m[2]):
        return html(["<script>var now=unescape(\"%s\");</script>" % quote(chapter(m[1], m[2])["link"], safe="")], "utf-8")


def ysts8(method, path, query, form, headers):
    if path == "/Ys_so.asp":
        q = qs(query, GB)
        books, pages, page = paged(q.get("keyword"), 40, q.get("page"))
        items = ["<li><a href='/Yshtml/Ys%d.html'>%s<span><br>%s／状态:%s</span></a></li>" % (b["id"], b["title"], b["announcer"], b["status"]) for b in books]
        return html(["<ul>"] + items + ["</ul>", "<div class=\"page\">共%d/%d页</div>" % (page, pages)], GB)
    m = re.fullmatch(r"/Yshtml/Ys(\d+)\.html", path)
    if m and book(m[1]):
        b = book(m[1])
        address = "https://www.ysts8.net/Yshtml/Ys%d.html" % b["id"]
        return html(["<div class=\"ny_tit\"><h1>%s</h1>作者:%s&nbsp;|&nbsp;播音:%s&nbsp;|&nbsp;更新时间:2024-05-01</div>" % (b["title"], b["author"], b["announcer"]),
                     "<div class=\"ny_txt\">%s页面地址：<a href=\"%s\">%s</a></div>" % (b["summary"], address, address), "<ul>"]
                    + chapter_list(b, "<li><a href='/play_{id}_{n}.html' title='{t}'>{t}</a></li>") + ["</ul>"], GB)
    m = re.fullmatch(r"/play_(\d+)_(\d+)\.html", path)
    if m and chapter(m[1], m[2]):
        return html(["<iframe src=\"ysplay/%s_%s.html\" id=\"play\" width=\"100%%\"></iframe>" % (m[1], m[2])], GB)
    m = re.fullmatch(r"/ysplay/(\d+)_(\d+)\.html", path)
    if m and chapter(m[1], m[2]):
        if headers.get("Referer") != "https://www.ysts8.net/play_%s_%s.html" % (m[1], m[2]) or "ASPSESSIONIDAGBTRRQR=" not in headers.get("Cookie", ""):
            return 403, "text/plain", b"forbidden"
        parts, n = urlsplit(chapter(m[1], m[2])["link"]), m[2]
        stem, ext = os.path.splitext(parts.path[1:])
        return html(["<script type=\"text/javascript\">", "var url%s,murl%s;murl%s = '%s';url%s = '%s';" % (n, n, n, stem, n, parts.netloc),
                     "var player = new Player({mp3:'%s://'+url%s+'/'+murl%s+'%s'});" % (parts.scheme, n, n, ext), "</script>"], GB)


def dushu(method, path, query, form, headers):
    if path == "/api/getSearchResultData":
        title = qs(query).get("query", "")
        return js({"status": 0, "data": {"novelList": [{"title": b["title"], "cover": "https://covers.ting.test/%d.jpg" % b["cover"]}
                                                       for b in CATALOGUE if b["title"] == title]}})


HTTPS = {"m.pingshu8.com": pingshu8, "m.ting55.com": ting55, "ting55.com": ting55_glink, "m.tingzh.com": tingzh, "www.ysts8.net": ysts8}
HTTP = {"m.ting56.com": ting56, "m.ting89.com": ting89, "down.ting89.com": ting89_down, "www.tingchina.com": tingchina_www,
        "m.tingchina.com": tingchina_m, "www.520tingshu.com": tingshu520_www, "m.520tingshu.com": tingshu520_m, "dushu.baidu.com": dushu}


class Handler(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"
    tunnel = None  # the https host of a CONNECT tunnel

    def log_message(self, format, *args):
        pass

    def do_CONNECT(self):
        host = self.path.rsplit(":", 1)[0]
        if host not in HTTPS:
            self.reply(404, "text/plain", b"not found")
            self.close_connection = True
            return
        self.send_response(200, "Connection Established")
        self.end_headers()
        self.connection = self.server.context.wrap_socket(self.connection, server_side=True)
        self.rfile = self.connection.makefile("rb")
        self.wfile = self.connection.makefile("wb")
        self.tunnel = host

    def do_GET(self):
        body = self.rfile.read(int(self.headers.get("Content-Length") or 0))
        url = urlsplit("https://" + self.tunnel + self.path if self.tunnel else self.path)
        sites = HTTPS if self.tunnel else HTTP
        site = sites.get(url.hostname) if url.scheme == ("https" if self.tunnel else "http") else None
        form = qs(body.decode("ascii", "replace")) if self.command == "POST" else {}
        answer = site(self.command, url.path, url.query, form, self.headers) if site else None
        self.reply(*(answer or (404, "text/plain", b"not found")))

    do_POST = do_GET

    def reply(self, status, content_type, body):
        self.send_response(status)
        self.send_header("Content-Type", content_type)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)


if __name__ == "__main__":
    if sys.argv[1:] == ["--https-hosts"]:
        print(" ".join(HTTPS))
        sys.exit(0)
    server = ThreadingHTTPServer(("127.0.0.1", PORT), Handler)
    server.daemon_threads = True
    server.context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
    server.context.load_cert_chain(sys.argv[1], sys.argv[2])
    print("site stand-in (proxy) on 127.0.0.1:%d, %d books" % (PORT, len(CATALOGUE)), flush=True)
    server.serve_forever()
