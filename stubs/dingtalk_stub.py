#!/usr/bin/env python3
"""Stand-in for DingTalk's open API, which can't be reached here: the two calls the service makes.

  GET  /gettoken?appkey=&appsecret=            a token, only for an app listed in the data file
  POST /attendance/listRecord?access_token=    {"userIds": [...], "checkDateFrom": ..., "checkDateTo": ...}

Usage: python3 stubs/dingtalk_stub.py DATA_FILE [PORT]   (listens on 127.0.0.1, port 8089 by default)

The data file, read again on each request, is JSON:
  {"apps": [{"appkey": "...", "appsecret": "..."}],
   "records": [{"userId": "1001", "userCheckTime": "2026-12-13 08:59:12", "sourceType": "ATM", ...}]}
userCheckTime is local time there; the answer gives it, and workDate (that day's midnight), as
millisecond timestamps as DingTalk does. Other fields of a record are passed on as they are.
"""
import json, secrets, sys
from datetime import datetime
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import urlparse, parse_qs

FORMAT = '%Y-%m-%d %H:%M:%S'
tokens = {}  # access_token -> appkey


def load():
    with open(sys.argv[1], encoding='utf-8') as f:
        return json.load(f)


def ms(moment):
    return int(moment.timestamp() * 1000)


def gettoken(query, body):
    for app in load()['apps']:
        if app['appkey'] == query.get('appkey') and app['appsecret'] == query.get('appsecret'):
            token = secrets.token_hex(16)
            tokens[token] = app['appkey']
            return {'errcode': 0, 'errmsg': 'ok', 'access_token': token, 'expires_in': 7200}
    return {'errcode': 40089, 'errmsg': 'invalid appkey or appsecret'}


def list_record(query, body):
    if query.get('access_token') not in tokens:
        return {'errcode': 40014, 'errmsg': 'invalid access_token'}
    users = body.get('userIds') or []
    if len(users) > 50:
        return {'errcode': 60020, 'errmsg': 'userIds: at most 50'}
    begin, end = (datetime.strptime(body[k], FORMAT) for k in ('checkDateFrom', 'checkDateTo'))
    if (end - begin).total_seconds() > 7 * 86400 or end < begin:
        return {'errcode': 60021, 'errmsg': 'checkDateFrom to checkDateTo: at most seven days'}
    result = []
    for record in load()['records']:
        moment = datetime.strptime(record['userCheckTime'], FORMAT)
        if record['userId'] in users and begin <= moment <= end:
            day = moment.replace(hour=0, minute=0, second=0)
            result.append(dict(record, userCheckTime=ms(moment), workDate=ms(day)))
    return {'errcode': 0, 'errmsg': 'ok', 'recordresult': result}


ROUTES = {('GET', '/gettoken'): gettoken, ('POST', '/attendance/listRecord'): list_record}


class Handler(BaseHTTPRequestHandler):
    def answer(self, method):
        url = urlparse(self.path)
        route = ROUTES.get((method, url.path))
        if route is None:
            self.send_error(404)
            return
        query = {k: v[0] for k, v in parse_qs(url.query).items()}
        length = int(self.headers.get('Content-Length') or 0)
        body = json.loads(self.rfile.read(length) or b'{}')
        data = json.dumps(route(query, body), ensure_ascii=False).encode('utf-8')
        self.send_response(200)
        self.send_header('Content-Type', 'application/json; charset=utf-8')
        self.send_header('Content-Length', str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def do_GET(self):
        self.answer('GET')

    def do_POST(self):
        self.answer('POST')


if __name__ == '__main__':
    port = int(sys.argv[2]) if len(sys.argv) > 2 else 8089
    print(f'DingTalk stand-in on http://127.0.0.1:{port}', flush=True)
    ThreadingHTTPServer(('127.0.0.1', port), Handler).serve_forever()
