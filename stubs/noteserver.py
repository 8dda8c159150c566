#!/usr/bin/env python3
"""Stand-in for the note server (速记台) that MemoFloat saves to; the real one cannot be had here.

    python3 stubs/noteserver.py PORT USER PASSWORD

Listens on 127.0.0.1:PORT and keeps everything in memory until it stops:
  POST /api/login    {"username","password"}          -> {"token"}  (401 when they are wrong)
  POST /api/upload?width=W&height=H   image bytes      -> {"id"}
  POST /api/notes    {"text","images":[id,...]}        -> {"number"}  (00001, 00002, ...)
  GET  /             page listing every note;  GET /images/<id>  an uploaded image
Upload and notes need "Authorization: Bearer <token>"; errors answer {"error": reason}.
"""
import html, json, secrets, sys, threading, time
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, urlparse

PORT, USER, PASSWORD = int(sys.argv[1]), sys.argv[2], sys.argv[3]
tokens, images, notes = set(), {}, []
lock = threading.Lock()


class Handler(BaseHTTPRequestHandler):
    def answer(self, code, body, ctype="application/json; charset=utf-8"):
        if isinstance(body, dict):
            body = json.dumps(body, ensure_ascii=False).encode()
        self.send_response(code)
        self.send_header("Content-Type", ctype)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def do_POST(self):
        url = urlparse(self.path)
        body = self.rfile.read(int(self.headers.get("Content-Length") or 0))
        if url.path == "/api/login":
            try:
                req = json.loads(body)
            except ValueError:
                return self.answer(400, {"error": "请求格式不对"})
            if req.get("username") != USER or req.get("password") != PASSWORD:
                return self.answer(401, {"error": "用户名或口令不对"})
            token = secrets.token_hex(16)
            with lock:
                tokens.add(token)
            return self.answer(200, {"token": token})
        if self.headers.get("Authorization", "")[len("Bearer "):] not in tokens:
            return self.answer(401, {"error": "没有登录或登录已失效"})
        if url.path == "/api/upload":
            query = parse_qs(url.query)
            try:
                width, height = int(query["width"][0]), int(query["height"][0])
            except (KeyError, ValueError):
                return self.answer(400, {"error": "缺少图片的宽和高"})
            if not body:
                return self.answer(400, {"error": "图片是空的"})
            image_id = secrets.token_hex(8)
            with lock:
                images[image_id] = (self.headers.get("Content-Type", "application/octet-stream"), body, width, height)
            return self.answer(200, {"id": image_id})
        if url.path == "/api/notes":
            try:
                req = json.loads(body)
                text, ids = str(req.get("text") or ""), [str(i) for i in req.get("images") or []]
            except (ValueError, AttributeError, TypeError):
                return self.answer(400, {"error": "请求格式不对"})
            with lock:
                missing = [i for i in ids if i not in images]
                if missing:
                    return self.answer(400, {"error": "图片不存在：" + missing[0]})
                if not text.strip() and not ids:
                    return self.answer(400, {"error": "内容是空的"})
                number = "%05d" % (len(notes) + 1)
                notes.append((number, time.strftime("%Y-%m-%d %H:%M:%S"), text, ids))
            return self.answer(200, {"number": number})
        return self.answer(404, {"error": "没有这个接口"})

    def do_GET(self):
        path = urlparse(self.path).path
        image_id = path[len("/images/"):]
        if path.startswith("/images/") and image_id in images:
            ctype, data, _, _ = images[image_id]
            return self.answer(200, data, ctype)
        if path != "/":
            return self.answer(404, {"error": "没有这个页面"})
        rows = []
        with lock:
            for number, when, text, ids in reversed(notes):
                pics = "".join('<img src="/images/%s" width="%d" height="%d">' % (i, images[i][2], images[i][3])
                               for i in ids)
                rows.append("<li><b>№ %s</b> <small>%s</small><p>%s</p>%s</li>"
                            % (number, when, html.escape(text).replace("\n", "<br>"), pics))
        page = ("<!doctype html><meta charset=utf-8><title>速记台</title><h1>速记台 · 全部 %d 条</h1><ul>%s</ul>"
                % (len(rows), "".join(rows)))
        return self.answer(200, page.encode(), "text/html; charset=utf-8")

    def log_message(self, fmt, *args):
        sys.stderr.write("noteserver: " + fmt % args + "\n")


if __name__ == "__main__":
    server = ThreadingHTTPServer(("127.0.0.1", PORT), Handler)
    print("noteserver: http://127.0.0.1:%d  user %s" % (PORT, USER), flush=True)
    server.serve_forever()
