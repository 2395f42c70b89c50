#!/usr/bin/env python3
"""Stand-in for the three sites HouseClient posts to, the classifieds API and its image server,
used for runs and tests because the real ones cannot be reached from here.

It is an HTTP proxy on 127.0.0.1 only: requests name the real address in their request line and
the site is chosen by its host. It answers for www.so-house.com (GB2312 forms), www.tlxxw.com (GBK
form with an image code), www.baixing.com/api/ (UTF-8 JSON API), img.baixing.net (photo upload) and
<city>.baixing.com (ad pages). Everything is kept in memory; nothing is sent anywhere else.
Usage: python3 stubs/sites.py [PORT]   (default 8888; STUB_CHECKCODE fixes the tlxxw image code)
"""
import hmac, html, itertools, json, os, random, re, secrets, struct, sys, threading, traceback
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, urlsplit

# Accounts. Classifieds API: identity -> (user id, password, mobile). so-house: user -> password.
BX_USERS = {'agent01': ('10001', 'bx-secret', '13800000001')}
SH_USERS = {'agent01': 'sh-secret'}

LOCK = threading.Lock()
SESSIONS = {}  # value of the sid cookie -> that client's state on one host
NOT_FOUND = 404, '<html><body><h1>404 Not Found</h1></body></html>'
FITMENT = ['毛坯', '简单装修', '中等装修', '精装修', '豪华装修']
FACILITIES = ['空调', '热水器', '宽带', '冰箱', '洗衣机', '电视', '暖气', '煤气']
SHOP_KINDS = ['商业街店铺', '住宅底商', '写字楼配套', '购物中心', '临街门面', '其他']
OFFICE_KINDS = ['纯写字楼', '商住楼', '商业综合体', '酒店写字楼']
esc = html.escape

def page(title, body, charset='gb2312'):
    return (f'<html><head><meta http-equiv="Content-Type" content="text/html; charset={charset}">'
            f'<title>{title}</title></head><body>{body}</body></html>')

def alert(msg, then='history.back();'):
    return f"<script>alert('{msg}');{then}</script>"

def inp(name, size=10, kind='text'):
    return f'<input type="{kind}" name="{name}" size="{size}" value="">'

def hidden(name, value):
    return f'<input type="hidden" name="{name}" value="{esc(value)}">'

def select(name, opts):
    """opts: a dict of value -> text, or a list of texts used as their own values."""
    pairs = opts.items() if isinstance(opts, dict) else zip(opts, opts)
    return f'<select name="{name}">' + ''.join(f'<option value="{v}">{t}</option>' for v, t in pairs) + '</select>'

def boxes(kind, name, texts, values=None):
    """Radios or checkboxes, each followed by its text."""
    return ' '.join(f'<input type="{kind}" name="{name}" value="{v}">{t}' for v, t in zip(values or texts, texts))

def dump(fields):
    text = lambda v: ', '.join(map(str, v)) if isinstance(v, list) else str(v)
    rows = ''.join(f'<tr><th>{esc(k)}</th><td>{esc(text(v))}</td></tr>' for k, v in fields.items())
    return f'<table>{rows}</table>'

def number(text):
    return re.fullmatch(r'\d+(\.\d+)?', str(text).strip()) is not None

# ---- www.so-house.com: GB2312 forms behind a login ----
SH_AREAS = {'213': ('工业园区', {'214': '湖东', '215': '湖西'}), '201': ('姑苏区', {'202': '观前', '203': '石路'}),
            '205': ('吴中区', {'206': '木渎'}), '208': ('相城区', {}), '210': ('高新区', {})}
SH_ESTATES = [('金鸡湖花园', '213', '214', '星湖街100号'), ('观前小区', '201', '202', '观前街8号'),
              ('石路新村', '201', '203', '广济路12号'), ('木渎人家', '205', '206', '中山东路5号, 2幢')]
SH_TYPES = {'11': '住宅', '18': '别墅', '12': '写字楼', '13': '商铺', '14': '厂房', '10': '其他'}
SH_DEALS = {'chushou': ('出售', '售价', '万元'), 'chuzu': ('出租', '租金', '元/月')}
SH_LIST = {}  # listing number -> dict(kind, type, user, draft, fields, photos)
SH_IDS = itertools.count(1)

def sh_form(kind, bh, typ):
    """The detail form: ul/li pairs, an l1 label and an l2 holding its fields."""
    deal, price_label, unit = SH_DEALS[kind]
    rows = [('标题', inp('title', 40)), ('小区名称', inp('estate', 20)),
            ('所在区域', select('area1', {a: n for a, (n, _) in SH_AREAS.items()}) + hidden('area2', '')),
            ('房源地址', inp('tfadd', 40))]
    if typ == '13':
        rows.append(('商铺类型', select('shoptype', SHOP_KINDS) + select('trade', ['餐饮', '服饰', '超市', '服务', '空铺'])))
    if typ == '12':
        rows.append(('写字楼类型/级别', select('officetype', OFFICE_KINDS) + select('grade', ['甲级', '乙级', '丙级'])))
    rows += [('物业费', inp('fee', 6) + '元/平方米·月'),
             ('所在楼层', f'第{inp("floor", 3)}层 共{inp("floors", 3)}层'),
             ('建筑面积', inp('size', 8) + '平方米'), (price_label, inp('price', 8) + unit), ('产权', inp('right')),
             ('户型结构', ''.join(inp(n, 2) + t for n, t in
                              [('room', '室'), ('hall', '厅'), ('bath', '卫'), ('kitchen', '厨'), ('balcony', '阳台')])),
             ('房屋情况', select('fitment', FITMENT) + select('facing', ['东', '南', '西', '北', '南北', '东南', '西南', '东西'])
              + select('age', {str(i): f'{i}年' for i in range(31)})),
             ('配套设施', boxes('checkbox', 'Cpz', FACILITIES, [str(i + 1) for i in range(len(FACILITIES))])),
             ('房源描述', '<textarea name="content" rows="8" cols="60"></textarea>'),
             ('联系号码', inp('tel', 15)), ('联系人', inp('contact'))]
    lis = ''.join(f'<ul><li class="l1">{label}：</li><li class="l2">{h}</li></ul>' for label, h in rows)
    return page(f'发布{deal}信息', f'<form name="form1" method="post" action="{kind}.php?control=update&bh={bh}">{lis}'
                f'{hidden("tsv", "xcf")}{hidden("pzv", "xcf")}<input type="submit" value="提交"></form>')

def sh_check(f, price_label):
    for name, label in (('title', '标题'), ('price', price_label), ('size', '面积')):
        if not f.get(name, '').strip():
            return f'{label}不能为空'
        if name != 'title' and not number(f[name]):
            return f'{label}必须是数字'
    if f.get('area1') not in SH_AREAS:
        return '请选择所在区域'
    if f.get('area2') and f['area2'] not in SH_AREAS[f['area1']][1]:
        return '板块不属于所选区域'

def sohouse(r):
    s, q, f, p = r.sess, r.q, r.f, r.p
    user = s.get('user')
    if p in ('/reg/', '/reg/index.php') and q.get('action') != 'login':
        return page('会员登录', '<form name="login" method="post" action="index.php?action=login">'
                    f'用户名 {inp("t1", 16)} 密码 {inp("t2", 16, "password")} <input type="submit" value="登录"></form>')
    if p == '/reg/index.php':
        if SH_USERS.get(f.get('t1', '')) != f.get('t2', ''):
            return alert('用户名或密码错误')
        s['user'] = f['t1']
        return page('登录成功', "<script>location.href='../user/';</script>")
    m = re.fullmatch(r'/(chushou|chuzu)/view(\d+)\.html', p)
    if m:
        item = SH_LIST.get(int(m[2]))
        if not item or item['draft'] or item['kind'] != m[1]:
            return NOT_FOUND
        v, (deal, _, unit) = item['fields'], SH_DEALS[m[1]]
        area, blocks = SH_AREAS.get(v.get('area1'), ('', {}))
        summary = (f'{deal} {esc(v["price"])}{unit} {esc(v.get("estate", ""))} {area} '
                   f'{blocks.get(v.get("area2"), "")} 照片{len(item["photos"])}张')
        return page(esc(v['title']), f'<h1>{esc(v["title"])}</h1><p>{summary}</p>' + dump(v))
    if p == '/user/xq.php':
        key = q.get('key', '')
        return page('小区查找', ''.join(f"<div onclick=\"onc('{n}','{a1}','{a2}','{ad}')\">{n}</div>"
                                    for n, a1, a2, ad in SH_ESTATES if key in n))
    if not p.startswith('/user/'):
        return NOT_FOUND
    if not user:
        return page('请登录', alert('请先登录', "location.href='../reg/';"))
    return sh_member(r, user)

def sh_member(r, user):
    """The pages under /user/ of a logged-in session."""
    q, f, p, bh = r.q, r.f, r.p, r.q.get('bh', '')
    item = SH_LIST.get(int(bh)) if bh.isdigit() else None
    if p in ('/user/', '/user/index.php'):
        links = [('chushoulx', '发布出售'), ('chuzulx', '发布出租'), ('chushoulist', '出售管理'), ('chuzulist', '出租管理')]
        return page('会员中心', f'欢迎 {esc(user)} ' + ' '.join(f'<a href="{u}.php">{t}</a>' for u, t in links))
    if p == '/user/tpupload.php':
        kind = {'出售': 'chushou', '出租': 'chuzu'}.get(q.get('ty1'))
        if not item or item['user'] != user or item['kind'] != kind:
            return alert('信息不存在')
        photos = {k: data for k, (_, data) in r.files.items() if k.startswith('inp') and data}
        if f.get('jvs') != 'upload' or not photos:
            return alert('请选择要上传的图片')
        item['photos'].update(photos)
        return page('图片上传', f'图片上传完成，共{len(item["photos"])}张')
    m = re.fullmatch(r'/user/(chushou|chuzu)(lx|list|)\.php', p)
    if not m:
        return NOT_FOUND
    kind, what = m.groups()
    deal, price_label, unit = SH_DEALS[kind]
    mine = item and item['user'] == user and item['kind'] == kind
    if what == 'lx' and q.get('control') != 'add':
        radios = boxes('radio', 'R1', list(SH_TYPES.values()), list(SH_TYPES))
        return page('选择物业类型', f'<h3>发布{deal}信息：选择物业类型</h3><form method="post" '
                    f'action="{kind}lx.php?control=add">{radios} <input type="submit" value="下一步"></form>')
    if what == 'lx':
        if f.get('R1') not in SH_TYPES:
            return alert('请选择物业类型')
        n = next(SH_IDS)
        SH_LIST[n] = dict(kind=kind, type=f['R1'], user=user, draft=True, fields={}, photos={})
        return page(deal, f"<script>location.href='{kind}.php?control=edit&bh={n}';</script>")
    if what == '':
        if not mine:
            return alert('信息不存在')
        if q.get('control') == 'edit':
            return sh_form(kind, bh, item['type'])
        if q.get('control') != 'update':
            return NOT_FOUND
        error = sh_check(f, price_label)
        if error:
            return alert(error)
        item.update(draft=False, fields={k: v for k, v in f.items() if k not in ('x', 'y')})
        return page('发布成功', f"信息发布成功<script>alert('发布成功');location.href='{kind}list.php';</script>")
    msg = ''
    if q.get('control') == 'del':
        msg = '删除成功' if mine else '信息不存在或无权删除'
        if mine:
            del SH_LIST[int(bh)]
    listed = [(n, i['fields']) for n, i in sorted(SH_LIST.items(), reverse=True)
              if i['user'] == user and i['kind'] == kind and not i['draft']]
    items = ''.join(f'<li><a href="/{kind}/view{n}.html">{esc(v["title"])}</a> {esc(v["price"])}{unit} '
                    f'<a href="{kind}list.php?bh={n}&control=del">删除</a></li>' for n, v in listed)
    return page(f'{deal}管理', f'<p>{msg}</p><ul>{items}</ul>')

# ---- www.tlxxw.com: one GBK form with an image code, no login ----
TL_DEALS = ('出售房屋', '出租房屋')
TL_LIST = []
# 3x5 pixel digits 0-9, rows top to bottom
DIGITS = ['111101101101111', '010110010010111', '111001111100111', '111001111001111', '101101111001001',
          '111100111001111', '111100111101111', '111001001001001', '111101111101111', '111101111001111']

def bmp(code, k=6):
    """A 24-bit BMP of the code, each font pixel drawn as a k x k square."""
    w, h = (4 * len(code) + 1) * k, 7 * k

    def ink(x, y):
        i, col, row = (x // k - 1) // 4, (x // k - 1) % 4, y // k - 1
        return col < 3 and 0 <= row < 5 and 0 <= i < len(code) and DIGITS[int(code[i])][row * 3 + col] == '1'
    pad = b'\0' * (-3 * w % 4)
    data = b''.join(b''.join(b'\x80\x20\x20' if ink(x, y) else b'\xf0\xf0\xf0' for x in range(w)) + pad
                    for y in range(h - 1, -1, -1))
    return (b'BM' + struct.pack('<IHHI', 54 + len(data), 0, 0, 54)
            + struct.pack('<IiiHHIIiiII', 40, w, h, 1, 24, 0, len(data), 2835, 2835, 0, 0) + data)

def tl_form(deal):
    rows = [('信息标题：', inp('dtitle', 40)), ('信息内容：', '<textarea name="dcontent" rows="8" cols="60"></textarea>'),
            ('联系电话：', inp('dtel', 15)), ('联系人：', inp('dname')),
            ('地点范围：', boxes('radio', 'dfw', ['城区', '郊区', '开发区', '县城'])),
            ('是否中介：', boxes('radio', 'dzj', ['是', '否'], ['1', '0'])),
            ('户型：', ''.join(inp(n, 2) + t for n, t in [('dshi', '室'), ('dting', '厅'), ('dwei', '卫'), ('dchu', '厨')])),
            ('重要设施：', boxes('checkbox', 'dss', FACILITIES)),
            ('装修情况：', boxes('radio', 'dzx', ['没有', '简单', '中等', '豪华'])),
            ('家具情况：', boxes('radio', 'djj', ['没有家具', '简单家具', '全套家具'])),
            ('详细地址：', inp('daddr', 40)), ('楼层：', inp('dlc', 4) + '层'), ('面积：', inp('dmj', 6) + '平方米'),
            ('价格：', inp('djg', 8) + ('元' if deal == TL_DEALS[0] else '元/月')),
            ('验证码：', inp('dcheckcode', 6) + ' <img src="/inc/checkcode.asp">')]
    trs = ''.join(f'<tr><td>{label}</td><td>{h}</td></tr>' for label, h in rows)
    return page(deal, f'<form name="form1" method="post" action="fabusave.asp">{hidden("dTwoFL", deal)}'
                f'<table>{trs}<tr><td></td><td><input type="submit" value="发布"></td></tr></table></form>', 'gbk')

def tlxxw(r):
    s, q, f, p = r.sess, r.q, r.f, r.p
    if p == '/gqxx/fabus.asp':
        return tl_form(q['dTwoFL']) if q.get('dTwoFL') in TL_DEALS else alert('参数错误')
    if p == '/gqxx/fabusave.asp':
        if not s.get('code') or f.get('dcheckcode', '').strip() != s['code']:
            return alert('验证码错误，请重新输入')
        for name, label in (('dtitle', '信息标题'), ('dcontent', '信息内容'), ('dtel', '联系电话')):
            if not f.get(name, '').strip():
                return alert(f'{label}不能为空')
        if f.get('dTwoFL') not in TL_DEALS:
            return alert('信息类别错误')
        del s['code']
        TL_LIST.append({k: v for k, v in f.items() if k != 'dcheckcode'})
        return page('发布成功', alert('发布成功，请等待网站审核', "location.href='list.asp';"), 'gbk')
    if p == '/inc/checkcode.asp':
        s['code'] = os.environ.get('STUB_CHECKCODE') or '%04d' % random.randrange(10000)
        return 200, bmp(s['code']), 'image/bmp'
    if p == '/gqxx/list.asp':
        return page('信息列表', ''.join(f'<h3>{n}. {esc(i["dtitle"])}</h3>' + dump(i)
                                    for n, i in reversed(list(enumerate(TL_LIST, 1)))), 'gbk')
    return NOT_FOUND

# ---- the classifieds API (UTF-8 JSON) at www.baixing.com/api/, photos at img.baixing.net ----
IMG_HOST = 'http://img.baixing.net'
IMG_SERVER = IMG_HOST + '/upload/'
SECRET = secrets.token_bytes(16)
BX_TOKENS, BX_SMS, BX_ADS, BX_PHOTOS = {}, {}, {}, {}
BX_IDS = itertools.count(100001)
DELETED = 1  # ad status; 0 is live
# key: (name, 类型 options, 分类 options, extra fields, price field)
BX_CATS = {'ershoufang': ('二手房出售', ['住宅出售', '别墅出售', '公寓出售'], [], 'house', '价格'),
           'zhengzu': ('房屋出租', ['住宅出租', '别墅出租', '公寓出租'], ['整套出租', '单间出租', '床位出租'], 'house', '租金'),
           'shangpuchushou': ('商铺出售', ['商铺出售'], SHOP_KINDS, '', '价格'),
           'jingyingzhuanrang': ('商铺出租', ['商铺出租', '生意转让'], SHOP_KINDS, '', '租金'),
           'shoufang': ('写字楼出售', ['写字楼出售'], OFFICE_KINDS, 'office', '价格'),
           'shangpu': ('写字楼出租', ['写字楼出租'], OFFICE_KINDS, 'office', '租金'),
           'changfang': ('厂房仓库出租', ['厂房出租', '仓库出租', '车库出租', '其他出租'], [], '', '租金')}
BX_CATEGORIES = [{'name': '二手物品', 'id': 'ershou', 'children': [{'name': '手机', 'id': 'shouji'}]},
                 {'name': '车辆买卖', 'id': 'cheliang', 'children': [{'name': '二手车', 'id': 'ershouche'}]},
                 {'name': '房屋', 'id': 'fang', 'children': [{'name': c[0], 'id': k} for k, c in BX_CATS.items()]}]
ROOMS = [f'{r}室{h}厅{b}卫' for r in range(1, 6) for h in range(3) for b in range(1, 3)]
# city id -> (name, englishName, group, areas); an area is (name, englishName, [(name, englishName) of its children])
BX_CITIES = {
    '2': ('上海', 'shanghai', '', [('浦东新区', 'pudong', [('陆家嘴', 'lujiazui')]), ('徐汇区', 'xuhui', [])]),
    '11': ('苏州', 'suzhou', '江苏', [('姑苏区', 'gusu', [('观前', 'guanqian'), ('石路', 'shilu')]),
                                   ('工业园区', 'yuanqu', [('湖东', 'hudong'), ('湖西', 'huxi')]),
                                   ('吴中区', 'wuzhong', []), ('相城区', 'xiangcheng', [])]),
    '12': ('南京', 'nanjing', '江苏', [('鼓楼区', 'gulou', []), ('玄武区', 'xuanwu', [])]),
    '21': ('昆山', 'kunshan', '江苏', [('玉山镇', 'yushan', [('城北', 'chengbei'), ('城南', 'chengnan')]),
                                    ('花桥镇', 'huaqiao', []), ('周庄镇', 'zhouzhuang', [])]),
    '22': ('常熟', 'changshu', '江苏', [('虞山镇', 'yushanzhen', []), ('海虞镇', 'haiyu', [])]),
    '23': ('张家港', 'zhangjiagang', '江苏', [('杨舍镇', 'yangshe', []), ('金港镇', 'jingang', [])]),
    '24': ('太仓', 'taicang', '江苏', [('城厢镇', 'chengxiang', []), ('浏河镇', 'liuhe', [])])}
BX_API = {}  # method -> (function(args, user), needs a token)

def bx_json(obj):
    """Compact JSON with \\u escapes and slashes escaped as \\/, as the callers cut the raw text."""
    text = json.dumps(obj, separators=(',', ':')).replace('/', '\\/')
    return 200, text, 'application/json; charset=utf-8'

def bx_err(msg, code=1):
    return {'error': code, 'message': msg}

def bx_sign(policy):
    return hmac.new(SECRET, policy.encode(), 'sha1').hexdigest()

def bx_areas(cid):
    out = []
    for i, (name, en, kids) in enumerate(BX_CITIES[cid][3], 1):
        aid = f'{cid}{i:02d}'
        out.append({'name': name, 'id': aid, 'englishName': en})
        if kids:
            out[-1]['children'] = [{'name': n, 'id': f'{aid}{j:02d}', 'englishName': e}
                                   for j, (n, e) in enumerate(kids, 1)]
    return out

def bx_area_names(cid):
    """Area id (any level) -> name for a city."""
    return {a['id']: a['name'] for top in bx_areas(cid) for a in [top] + top.get('children', [])}

def bx_city(en):
    return next((cid for cid, city in BX_CITIES.items() if city[1] == en), None)

def bx_meta(cat):
    _, types, kinds, extra, price = BX_CATS[cat]

    def field(name, kind='text', data=(), required=False, label=None):
        return {'name': name, 'label': label or name, 'type': kind, 'required': required,
                'data': [{'label': t, 'value': str(i)} for i, t in enumerate(data, 1)]}
    fs = [field('title', required=True, label='标题'), field('content', 'textarea', label='描述'),
          field('地区', 'area', required=True), field('类型', 'select', types)]
    if kinds:
        fs.append(field('分类', 'select', kinds))
    if extra == 'house':
        fs += [field('房型', 'select', ROOMS), field('装修情况', 'select', FITMENT), field('小区名')]
    if extra == 'office':
        fs.append(field('写字楼名称'))
    fs.append(field('面积', required=True))
    if extra:
        fs.append(field('楼层'))
    return fs + [field(price, required=True), field('具体地点'), field('contact', label='联系方式'),
                 field('images', 'image', label='图片')]

def api(name, auth=False):
    def add(fn):
        BX_API[name] = fn, auth
        return fn
    return add

def bx_token(name):
    token = secrets.token_hex(16)
    BX_TOKENS[token] = name
    return {'result': {'token': token}}

@api('User.getToken')
def get_token(a, user):
    name = next((n for n, (_, _, mobile) in BX_USERS.items() if a.get('identity') in (n, mobile)), None)
    if not name or BX_USERS[name][1] != a.get('password'):
        return bx_err('用户名或密码错误')
    return bx_token(name)

@api('User.sendMobileCode')
def send_mobile_code(a, user):
    mobile = str(a.get('mobile', ''))
    if not re.fullmatch(r'1\d{10}', mobile):
        return bx_err('手机号码格式错误')
    BX_SMS[mobile] = '%06d' % random.randrange(10 ** 6)
    print(f'SMS to {mobile}: {BX_SMS[mobile]}', flush=True)
    return {'result': True}

@api('User.auth')
def auth(a, user):
    mobile = str(a.get('mobile', ''))
    if not BX_SMS.get(mobile) or BX_SMS[mobile] != str(a.get('mobile_code', '')):
        return bx_err('验证码错误')
    name = next((n for n, (_, _, m) in BX_USERS.items() if m == mobile), None)
    if not name:
        return bx_err('该手机号未注册')
    del BX_SMS[mobile]
    return bx_token(name)

@api('User.getCurrentUser', True)
def current_user(a, user):
    return {'result': {'id': BX_USERS[user][0], 'name': user, 'mobile': BX_USERS[user][2]}}

@api('User.getMyAds', True)
def my_ads(a, user):
    start, size, status = int(a.get('from', 0)), int(a.get('size', 30)), int(a.get('adStatus', 0))
    ads = [ad for ad in reversed(BX_ADS.values()) if ad['owner'] == user and ad['status'] == status]
    return {'result': [{'id': ad['id'], 'title': ad['fields']['title'], 'categoryId': ad['cat'], 'link': ad['link'],
                        'status': ad['status']} for ad in ads[start:start + size]], 'total': len(ads)}

@api('Category.all')
def categories(a, user):
    return {'result': BX_CATEGORIES}

@api('City.all')
def cities(a, user):
    city = lambda cid: {'name': BX_CITIES[cid][0], 'id': cid, 'englishName': BX_CITIES[cid][1]}
    groups = sorted({c[2] for c in BX_CITIES.values() if c[2]})
    return {'result': [city(cid) for cid, c in BX_CITIES.items() if not c[2]] + [
        {'name': g, 'cities': [city(cid) for cid, c in BX_CITIES.items() if c[2] == g]} for g in groups]}

@api('City.areas')
def areas(a, user):
    cid = str(a.get('cityId', ''))
    return {'result': bx_areas(cid)} if cid in BX_CITIES else bx_err('城市不存在')

@api('Ad.meta')
def meta(a, user):
    return {'result': bx_meta(a.get('categoryId'))} if a.get('categoryId') in BX_CATS else bx_err('类目不存在')

@api('Img.getConfig')
def img_config(a, user):
    policy = secrets.token_hex(8)
    params = {'policy': policy, 'signature': bx_sign(policy)}
    return {'result': {'server': IMG_SERVER, 'fileKey': 'file', 'params': params}}

@api('Ad.insert', True)
def ad_insert(a, user):
    cat, en, fields = a.get('categoryId'), a.get('cityEnglishName'), a.get('fields')
    fields = json.loads(fields) if isinstance(fields, str) else fields
    cid = bx_city(en)
    if cat not in BX_CATS:
        return bx_err('类目不存在')
    if not cid:
        return bx_err('城市不存在')
    if not isinstance(fields, dict):
        return bx_err('参数错误')
    for fd in bx_meta(cat):
        value = fields.get(fd['name'])
        if fd['required'] and not str(value or '').strip():
            return bx_err(f'{fd["label"]}不能为空')
        values = {o['value'] for o in fd['data']}
        if value and values and not set(value if isinstance(value, list) else [value]) <= values:
            return bx_err(f'{fd["label"]}选项无效')
    for name in ('面积', BX_CATS[cat][4]):
        if not number(fields[name]):
            return bx_err(f'{name}必须是数字')
    if str(fields['地区']) not in bx_area_names(cid):
        return bx_err('地区不属于该城市')
    images = [str(u).replace('\\/', '/') for u in fields.get('images') or []]
    if any(u not in BX_PHOTOS for u in images):
        return bx_err('图片不存在')
    ad_id = str(next(BX_IDS))
    link = f'http://{en}.baixing.com/{cat}/a{ad_id}.html'
    BX_ADS[ad_id] = dict(id=ad_id, owner=user, cat=cat, city=en, fields=fields, images=images, status=0, link=link)
    return {'result': {'id': ad_id, 'link': link}}

@api('Ad.delete', True)
def ad_delete(a, user):
    ad = BX_ADS.get(str(a.get('adId', '')))
    if not ad or ad['status'] != 0:
        return bx_err('信息不存在')
    if ad['owner'] != user:
        return bx_err('无权删除该信息')
    ad['status'] = DELETED
    return {'result': 'delete success'}

def baixing(r):
    if r.host == 'img.baixing.net':
        if r.p == urlsplit(IMG_SERVER).path:
            if not r.f.get('policy') or not hmac.compare_digest(bx_sign(r.f['policy']), r.f.get('signature', '')):
                return bx_json(bx_err('上传签名无效'))
            if not r.files.get('file', (0, b''))[1]:
                return bx_json(bx_err('没有上传文件'))
            url = f'/{secrets.token_hex(8)}.jpg'
            BX_PHOTOS[url] = r.files['file'][1]
            return bx_json({'url': url, 'size': len(BX_PHOTOS[url])})
        return (200, BX_PHOTOS[r.p], 'image/jpeg') if r.p in BX_PHOTOS else NOT_FOUND
    if r.host == 'www.baixing.com':
        if not r.p.startswith('/api'):
            return NOT_FOUND
        fn, needs_token = BX_API.get(r.f.get('method', ''), (None, False))
        user = BX_TOKENS.get(r.f.get('token', ''))
        try:
            args = json.loads(r.f.get('args') or '{}')
            if not isinstance(args, dict):
                raise ValueError
            if not fn:
                out = bx_err('未知的方法')
            else:
                out = bx_err('请先登录', 2) if needs_token and not user else fn(args, user)
        except (ValueError, TypeError, KeyError):
            out = bx_err('参数错误')
        return bx_json(out)
    m = re.fullmatch(r'/(\w+)/a(\d+)\.html', r.p)
    ad = BX_ADS.get(m[2]) if m else None
    if not ad or ad['status'] or ad['cat'] != m[1] or f'{ad["city"]}.baixing.com' != r.host:
        return NOT_FOUND
    labels = {fd['name']: {o['value']: o['label'] for o in fd['data']} for fd in bx_meta(ad['cat'])}
    labels['地区'] = bx_area_names(bx_city(ad['city']))
    show = lambda k, v: labels.get(k, {}).get(str(v), v)
    shown = {k: [show(k, x) for x in v] if isinstance(v, list) else show(k, v) for k, v in ad['fields'].items()}
    title, photos = esc(str(shown.pop('title'))), shown.pop('images', [])
    imgs = ''.join(f'<img src="{IMG_HOST}{u}">' for u in photos)
    return page(title, f'<h1>{title}</h1>{dump(shown)}{imgs}', 'utf-8')

# ---- the proxy ----
SITES = {'www.so-house.com': (sohouse, 'gbk', 'text/html; charset=gb2312'),
         'www.tlxxw.com': (tlxxw, 'gbk', 'text/html; charset=gbk')}
for host in ['www.baixing.com', 'img.baixing.net'] + [f'{c[1]}.baixing.com' for c in BX_CITIES.values()]:
    SITES[host] = (baixing, 'utf-8', 'text/html; charset=utf-8')

def decode_form(text, enc, fallback=None):
    """Decodes a query or form body; fields given more than once are joined with commas."""
    try:
        d = parse_qs(text, keep_blank_values=True, encoding=enc, errors='strict' if fallback else 'replace')
    except UnicodeDecodeError:
        return decode_form(text, fallback)
    return {k: ','.join(v) for k, v in d.items()}

def multipart(body, ctype, enc):
    """Text parts -> {name: text}, file parts -> {name: (filename, bytes)}."""
    texts, files = {}, {}
    boundary = re.search(r'boundary="?([^";]+)', ctype)
    for part in body.split(b'--' + boundary[1].encode())[1:-1] if boundary else []:
        head, _, data = part.partition(b'\r\n\r\n')
        head, data = head.decode(enc, 'replace'), data[:-2] if data.endswith(b'\r\n') else data
        name, filename = re.search(r'[; ]name="([^"]*)"', head), re.search(r'filename="([^"]*)"', head)
        if name and filename:
            files[name[1]] = (filename[1], data)
        elif name:
            texts[name[1]] = data.decode(enc, 'replace')
    return texts, files

class Handler(BaseHTTPRequestHandler):
    protocol_version = 'HTTP/1.1'

    def log_message(self, *args):
        pass

    def do_GET(self):
        u = urlsplit(self.path)
        self.host = (u.hostname or self.headers.get('Host', '').split(':')[0]).lower()
        self.p, cookie = u.path or '/', None
        body = self.rfile.read(int(self.headers.get('Content-Length') or 0))
        if self.host not in SITES:
            return self.reply(502, b'unknown host', 'text/plain')
        site, enc, ctype = SITES[self.host]
        try:
            self.q, self.files = decode_form(u.query, 'utf-8', enc), {}
            content_type = self.headers.get('Content-Type', '')
            if content_type.startswith('multipart/form-data'):
                self.f, self.files = multipart(body, content_type, enc)
            else:
                self.f = decode_form(body.decode(enc, 'replace'), enc)
            with LOCK:
                sid = re.search(r'(?:^|;)\s*sid=(\w+)', self.headers.get('Cookie', ''))
                if not sid or sid[1] not in SESSIONS:
                    cookie = secrets.token_hex(8)
                    SESSIONS[cookie] = {}
                self.sess = SESSIONS[cookie or sid[1]]
                out = site(self)
        except Exception:
            traceback.print_exc()
            out = 500, 'internal error', 'text/plain'
        status, data, ctype = (out + (ctype,))[:3] if isinstance(out, tuple) else (200, out, ctype)
        self.reply(status, data.encode(enc, 'xmlcharrefreplace') if isinstance(data, str) else data, ctype, cookie)

    do_POST = do_GET

    def reply(self, status, data, ctype, cookie=None):
        self.send_response(status)
        self.send_header('Content-Type', ctype)
        self.send_header('Content-Length', str(len(data)))
        if cookie:
            self.send_header('Set-Cookie', f'sid={cookie}; Path=/')
        self.end_headers()
        self.wfile.write(data)

class Server(ThreadingHTTPServer):
    def handle_error(self, request, client_address):
        if not isinstance(sys.exc_info()[1], ConnectionError):  # a client that closed its connection
            super().handle_error(request, client_address)

if __name__ == '__main__':
    port = int(sys.argv[1]) if len(sys.argv) > 1 else 8888
    server = Server(('127.0.0.1', port), Handler)
    print(f'listening on 127.0.0.1:{port}', flush=True)
    try:
        server.serve_forever()
    except KeyboardInterrupt:
        pass
