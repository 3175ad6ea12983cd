#!/usr/bin/env python3
# STAND-IN for the ObmeRex account server (Hesap.Server, https://obmerex.example): the sign-in
# service that Hesap.cs talks to. A small HTTP server on 127.0.0.1 that answers every /api/... path
# Hesap posts to (giris, kontrol, sifre, mesajlar, geribildirim, ozellikler, ogrenilen, okuma) with
# the fields Hesap reads. Accounts and everything the calls store live in hesaplar.json beside this
# file (another file: second argument or OBMEREX_HESAPLAR). It never sends "lisans": the program's
# licence check stays in force and the program runs in its trial.
#
# Start:   python3 stubs/hesap-sunucu/hesap-sunucu.py [port]        (port default 8765, or OBMEREX_HESAP_PORT)
# Program: OBMEREX_SUNUCU=http://127.0.0.1:8765 mono ObmeRex.exe
#
# Example account (in hesaplar.json): user "eczane@example.com", password "1234".
# Account "durum": "aktif" signs in; "bekliyor" answers kod "bekliyor" (application awaiting
# approval: set it back to "aktif" and the waiting program opens); "pasif" answers kod "pasif".
# "degistir": true makes the program ask for a new password after sign-in. "guncelle": true makes the
# message poll (Hesap.PollMessages, Ayarlar → Güncellemeleri denetle) report a newer version waiting.
# Passwords are kept as "tuz" (base64 salt) + "ozet" (base64 PBKDF2-HMAC-SHA256, 100000 rounds,
# 32 bytes), the same recipe as Hesap.Verifier. A team reply is a message {"kim": "ekip", ...}
# added to a conversation in "yazismalar" with "okunmamis": true.

import base64
import hashlib
import hmac
import json
import os
import secrets
import sys
import threading
from datetime import datetime, timezone
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

HERE = os.path.dirname(os.path.abspath(__file__))
DATA = sys.argv[2] if len(sys.argv) > 2 else os.environ.get("OBMEREX_HESAPLAR", os.path.join(HERE, "hesaplar.json"))
PORT = int(sys.argv[1] if len(sys.argv) > 1 else os.environ.get("OBMEREX_HESAP_PORT", "8765"))
LOCK = threading.Lock()

WRONG = "Kullanıcı adı ya da şifre yanlış."
SESSION = "Oturum geçersiz. Eczane hesabıyla yeniden giriş yapın."


def now():
    return datetime.now(timezone.utc).isoformat()


def load():
    with open(DATA, encoding="utf-8") as f:
        return json.load(f)


def save(db):
    tmp = DATA + ".tmp"
    with open(tmp, "w", encoding="utf-8") as f:
        json.dump(db, f, ensure_ascii=False, indent=2)
    os.replace(tmp, DATA)


def digest(pw, salt):
    return base64.b64encode(hashlib.pbkdf2_hmac("sha256", (pw or "").encode("utf-8"), base64.b64decode(salt), 100000, 32)).decode()


def pw_ok(acc, pw):
    return hmac.compare_digest(digest(pw, acc["tuz"]), acc["ozet"])


def set_pw(acc, pw):
    acc["tuz"] = base64.b64encode(secrets.token_bytes(16)).decode()
    acc["ozet"] = digest(pw, acc["tuz"])


def account(db, user):
    # The program sends the user already normalised (Hesap.NormUser: trimmed, lower case).
    user = (user or "").strip().lower()
    return next((a for a in db["hesaplar"] if a["kullanici"].strip().lower() == user), None)


def signed_in(db, body):
    """The account whose token for this machine is the one sent, or None."""
    acc = account(db, body.get("u"))
    if acc is None or not body.get("t"):
        return None
    dev = acc.get("cihazlar", {}).get(body.get("m") or "")
    return acc if dev and hmac.compare_digest(dev.get("jeton", ""), body["t"]) else None


def invite(acc, reply):
    # Hesap.TakeInvite reads these only when "davetKodu" is present.
    if acc.get("davetKodu"):
        reply.update(davetKodu=acc["davetKodu"], davetSayisi=acc.get("davetSayisi", 0), deneme=bool(acc.get("deneme")))
    return reply


def fail(kod, hata):
    return {"ok": False, "kod": kod, "hata": hata}


def giris(db, b):
    acc = account(db, b.get("u"))
    if acc is None or not pw_ok(acc, b.get("p")):
        return fail("yanlis", WRONG)
    if acc.get("durum") == "bekliyor":
        return fail("bekliyor", "Başvurunuz inceleniyor. Onaylanınca bu kullanıcı adı ve şifreyle girebilirsiniz.")
    if acc.get("durum") != "aktif":
        return fail("pasif", "Bu eczane hesabı kapalı. Bilgi için: destek@obmerex.example")
    token = secrets.token_urlsafe(24)
    acc.setdefault("cihazlar", {})[b.get("m") or ""] = {"ad": b.get("n"), "surum": b.get("v"), "jeton": token, "son": now()}
    save(db)
    return invite(acc, {"ok": True, "eczane": acc.get("eczane", ""), "jeton": token,
                        "degistir": bool(acc.get("degistir")), "yeniBaglanti": bool(acc.get("yeniBaglanti"))})


def kontrol(db, b):
    acc = account(db, b.get("u"))
    if acc is not None and acc.get("durum") == "pasif":
        return fail("pasif", "Bu eczane hesabı kapalı. Bilgi için: destek@obmerex.example")
    acc = signed_in(db, b)
    if acc is None:
        return fail("oturum", SESSION)
    dev = acc["cihazlar"][b.get("m") or ""]
    dev.update(son=now(), surum=b.get("v"), saglik=b.get("s", ""))
    save(db)
    return invite(acc, {"ok": True, "eczane": acc.get("eczane", ""), "yeniBaglanti": bool(acc.get("yeniBaglanti"))})


def sifre(db, b):
    acc = account(db, b.get("u"))
    if acc is None or not pw_ok(acc, b.get("p")):
        return fail("yanlis", "Mevcut şifre yanlış.")
    set_pw(acc, b.get("yeni"))
    acc["degistir"] = False
    save(db)
    return {"ok": True}


def new_id(db):
    db["sonNo"] = db.get("sonNo", 0) + 1
    return str(db["sonNo"])


def mesajlar(db, b):
    acc = signed_in(db, b)
    if acc is None:
        return fail("oturum", SESSION)
    talks = acc.setdefault("yazismalar", [])
    op = b.get("op")
    if op == "durum":
        return {"ok": True, "okunmamis": sum(1 for y in talks if y.get("okunmamis")), "toplam": len(talks), "guncelle": bool(acc.get("guncelle"))}
    if op == "liste":
        return {"ok": True, "liste": talks}
    if op == "okundu":
        for y in talks:
            y["okunmamis"] = False
        save(db)
        return {"ok": True}
    if op == "yaz":
        y = next((y for y in talks if y.get("id") == b.get("id")), None)
        if y is None:
            return {"ok": False, "hata": "Yazışma bulunamadı."}
        gid = ""
        if b.get("gorsel"):
            gid = new_id(db)
            db.setdefault("gorseller", {})[gid] = b["gorsel"]
        y.setdefault("mesajlar", []).append({"kim": "eczane", "metin": b.get("metin", ""), "t": now(), "gorsel": gid})
        y["durum"] = "acik"
        save(db)
        return {"ok": True}
    if op == "gorsel":
        veri = db.get("gorseller", {}).get(b.get("id") or "")
        return {"ok": True, "veri": veri} if veri is not None else {"ok": False, "hata": "Görsel bulunamadı."}
    return {"ok": False, "hata": "Bilinmeyen işlem."}


def geribildirim(db, b):
    no = new_id(db)
    db.setdefault("geribildirimler", []).append(dict(b, no=no, t=now()))
    acc = signed_in(db, b)
    if acc is not None:
        # Signed in: the feedback opens a conversation the pharmacy sees under its messages.
        acc.setdefault("yazismalar", []).append({"id": no, "t": now(), "tur": b.get("tur", ""), "durum": "acik",
                                                  "metin": b.get("metin", ""), "okunmamis": False, "mesajlar": []})
    save(db)
    return {"ok": True, "no": no}


def ozellikler(db, b):
    conf = db.get("ozellikler", {})
    shared = []
    # For each (automation, kind) the place reported by the most pharmacies is shared.
    for key, by_user in db.get("ogrenilenler", {}).items():
        otomasyon, tur = key.split("|", 1)
        votes = {}
        for r in by_user.values():
            votes[r["yer"]] = votes.get(r["yer"], 0) + 1
        if votes:
            shared.append({"otomasyon": otomasyon, "tur": tur, "yer": max(votes, key=votes.get)})
    return {"ok": True, "ogrenmeKapali": bool(conf.get("ogrenmeKapali")),
            "ogrenmeKapaliOtomasyon": conf.get("ogrenmeKapaliOtomasyon", []), "ogrenilenler": shared}


def ogrenilen(db, b):
    acc = signed_in(db, b)
    if acc is None:
        return fail("oturum", SESSION)
    key = (b.get("otomasyon") or "") + "|" + (b.get("tur") or "")
    # A pharmacy's later report for the same automation and kind replaces its earlier one.
    db.setdefault("ogrenilenler", {}).setdefault(key, {})[acc["kullanici"]] = {"yer": b.get("yer", ""), "durum": b.get("durum", ""), "t": now()}
    save(db)
    return {"ok": True}


def okuma(db, b):
    db.setdefault("okumaSorunlari", []).append(dict(b, t=now()))
    save(db)
    return {"ok": True}


ROUTES = {"/api/giris": giris, "/api/kontrol": kontrol, "/api/sifre": sifre, "/api/mesajlar": mesajlar,
          "/api/geribildirim": geribildirim, "/api/ozellikler": ozellikler, "/api/ogrenilen": ogrenilen, "/api/okuma": okuma}


class Handler(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"   # answers the client's "Expect: 100-continue" at once

    def do_POST(self):
        route = ROUTES.get(self.path.split("?")[0])
        try:
            body = json.loads(self.rfile.read(int(self.headers.get("Content-Length") or 0)) or b"{}")
        except ValueError:
            body = None
        if route is None or not isinstance(body, dict):
            code, reply = (404, {"ok": False, "hata": "Bilinmeyen adres."}) if route is None else (400, {"ok": False, "hata": "Geçersiz istek."})
        else:
            with LOCK:
                code, reply = 200, route(load(), body)
        data = json.dumps(reply, ensure_ascii=False).encode("utf-8")
        self.send_response(code)
        self.send_header("Content-Type", "application/json; charset=utf-8")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def log_message(self, fmt, *args):
        # Never log bodies (they carry passwords); path and status only.
        sys.stderr.write("%s %s\n" % (self.log_date_time_string(), fmt % args))


if __name__ == "__main__":
    server = ThreadingHTTPServer(("127.0.0.1", PORT), Handler)
    print("Hesap sunucusu (stand-in): http://127.0.0.1:%d  hesaplar: %s" % (PORT, DATA), flush=True)
    print("Program için: OBMEREX_SUNUCU=http://127.0.0.1:%d" % PORT, flush=True)
    server.serve_forever()
