#!/usr/bin/env python3
"""Stand-in for an OpenAI-compatible chat endpoint (POST .../chat/completions), for trying and
testing the AI jobs without a cloud AI. It checks the Bearer key (401 with an OpenAI-style error
body when wrong) and computes its answer from the request:
  - the server.properties assistant: a JSON object of the key=value settings named in the user's
    text ("white-list=true", "把 pvp 设为 false"), "__DELETE__" for each key it asks to delete;
  - the key translator: the key made readable from its own words;
  - the crash diagnosis: the log's error and warning lines under the three headings asked for.

Usage: ai_server.py <port> <api key>
"""
import json
import re
import sys
import time
from html import unescape
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

port, api_key = int(sys.argv[1]), sys.argv[2]
KEY = r"([a-z][a-z0-9.\-]*)"
ERROR_WORDS = ("Exception", "Error", "ERROR", "SEVERE", "FATAL", "异常", "失败")


def config_changes(text):
    changes = {}
    for key, value in re.findall(KEY + r"\s*=\s*([^\s,，;；]+)", text):
        changes[key] = value
    for key, value in re.findall(r"(?:把|将|设置)\s*" + KEY + r"\s*(?:设为|设置为|改为|改成|为)\s*([^\s,，;；]+)", text):
        changes[key] = value
    for key in re.findall(r"(?:删除|删掉|去掉|delete|remove)\s*" + KEY, text, re.IGNORECASE):
        changes[key] = "__DELETE__"
    return json.dumps(changes, ensure_ascii=False)


def readable(text):
    key = text.split(":")[-1].strip()
    return " ".join(word.capitalize() for word in re.split(r"[-._\s]+", key) if word)


def diagnosis(text):
    log = text.split("\n\n", 1)[-1]
    lines = [unescape(re.sub(r"<[^>]+>", "", line)).strip() for line in log.splitlines()]
    errors = [line for line in lines if line and any(word in line for word in ERROR_WORDS)]
    warnings = [line for line in lines if "WARN" in line and line not in errors]
    classes = sorted(set(re.findall(r"\b((?:[a-z]+\.)+[A-Z]\w*(?:Exception|Error))\b", log)))
    advice = ["检查日志中 %s 的来源（相关模组、插件或配置）" % name for name in classes] or ["按上面的错误行逐一排查相关模组与配置"]
    return "\n".join(["一、核心问题定位（崩溃直接原因）"] + (errors or ["日志中没有错误行"])
                     + ["", "二、次要问题与警告"] + (warnings or ["无"])
                     + ["", "三、解决方案与建议"] + ["%d. %s" % (i + 1, a) for i, a in enumerate(advice)])


class Handler(BaseHTTPRequestHandler):
    def do_POST(self):
        body = self.rfile.read(int(self.headers.get("Content-Length", 0)))
        if self.headers.get("Authorization") != "Bearer " + api_key:
            return self.answer(401, {"error": {"message": "Incorrect API key provided.", "type": "invalid_request_error",
                                               "param": None, "code": "invalid_api_key"}})
        request = json.loads(body)
        system = next((m["content"] for m in request["messages"] if m["role"] == "system"), "")
        user = next((m["content"] for m in request["messages"] if m["role"] == "user"), "")
        if "server.properties" in system:
            content = config_changes(user)
        elif "翻译" in system:
            content = readable(user)
        elif "诊断" in system:
            content = diagnosis(user)
        else:
            content = user
        self.answer(200, {"id": "chatcmpl-standin-%d" % time.time_ns(), "object": "chat.completion", "created": int(time.time()),
                          "model": request.get("model", ""), "choices": [{"index": 0, "finish_reason": "stop",
                          "message": {"role": "assistant", "content": content}}]})

    def answer(self, status, data):
        payload = json.dumps(data, ensure_ascii=False).encode("utf-8")
        self.send_response(status)
        self.send_header("Content-Type", "application/json; charset=utf-8")
        self.send_header("Content-Length", str(len(payload)))
        self.end_headers()
        self.wfile.write(payload)

    def log_message(self, format, *args):
        pass


print("AI stand-in on http://127.0.0.1:%d/v1/chat/completions" % port, flush=True)
ThreadingHTTPServer(("127.0.0.1", port), Handler).serve_forever()
