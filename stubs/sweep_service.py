#!/usr/bin/env python3
"""Stand-in for the Sweep service: its HTTP API and its web UI page on SWEEP_CONTROL, answering only
the token that it writes to SWEEP_TOKEN_FILE when it starts. It is driven by commands on standard
input, one a line: block HOST, protect on|off, notify on|off, sound on|off, token."""
import html, http.server, json, os, secrets, sys, threading, urllib.parse

control = os.environ.get('SWEEP_CONTROL', '127.0.0.1:47853')
token_file = os.environ['SWEEP_TOKEN_FILE']
# The page's reveal button points at this file, as the service's would at its certificate.
certificate = os.path.join(os.path.dirname(os.path.abspath(token_file)), 'sweep-ca.pem')
state = {'protect': True, 'notify': True, 'sound': False}
events = []  # {'id': ..., 'host': ...}, oldest first
token = ''


def new_token():
    global token
    token = secrets.token_urlsafe(24)
    with open(token_file, 'w') as f:
        f.write(token)


def button(label, message):
    return f'<button onclick="chrome.webview.postMessage({html.escape(json.dumps(message))})">{label}</button>'


def page(view):
    on = {True: 'on', False: 'off'}
    hosts = ', '.join(e['host'] for e in events) or 'none'
    return f'''<html><body><h1>Sweep ({html.escape(view)})</h1>
<p>Protection {on[state['protect']]}, notices {on[state['notify']]}, sound {on[state['sound']]}.</p>
<p>Blocked: {html.escape(hosts)}</p>
{button('Help', {'open': 'https://example.org/help'})}
{button('Mail us', {'open': 'mailto:help@example.org'})}
{button('Plain link', {'open': 'http://example.org/'})}
{button('Check for updates', {'update': True})}
{button('Show certificate', {'reveal': certificate})}
<a href="https://example.org/news" target="_blank">News</a>
<a href="http://example.org/" target="_blank">Plain news</a>
</body></html>'''


class Handler(http.server.BaseHTTPRequestHandler):
    def do_GET(self):
        url = urllib.parse.urlsplit(self.path)
        query = dict(urllib.parse.parse_qsl(url.query))
        given = query.get('t') if url.path == '/ui/' else self.headers.get('Authorization', '')[len('Bearer '):]
        if given != token:
            return self.answer(401, 'text/plain', 'wrong token')
        if url.path == '/ui/':
            return self.answer(200, 'text/html', page(query.get('view', '')))
        if url.path == '/api/state':
            body = {'status': {'protected': state['protect']}}
        elif url.path == '/api/events':
            since = int(query.get('since', 0))
            fresh = [e for e in events if e['id'] > since]
            body = {'last': fresh[-1]['id'] if fresh else since, 'notify': state['notify'],
                    'sound': state['sound'], 'events': fresh}
        else:
            return self.answer(404, 'text/plain', 'not found')
        self.answer(200, 'application/json', json.dumps(body))

    def answer(self, code, kind, text):
        data = text.encode()
        self.send_response(code)
        self.send_header('Content-Type', kind + '; charset=utf-8')
        self.send_header('Content-Length', str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def log_message(self, *args):
        pass  # the console is for the commands


host, port = control.rsplit(':', 1)
server = http.server.ThreadingHTTPServer((host, int(port)), Handler)
new_token()
with open(certificate, 'w') as f:
    f.write('Stand-in for the Sweep service certificate\n')
threading.Thread(target=server.serve_forever, daemon=True).start()
print(f'Sweep service stand-in on {control}, token in {token_file}')
try:
    for line in sys.stdin:
        words = line.split()
        if len(words) == 2 and words[0] == 'block':
            events.append({'id': len(events) + 1, 'host': words[1]})
            print(f'blocked {words[1]} (event {len(events)})')
        elif len(words) == 2 and words[0] in state and words[1] in ('on', 'off'):
            state[words[0]] = words[1] == 'on'
            print(f'{words[0]} {words[1]}')
        elif words == ['token']:
            new_token()
            print(f'wrote a new token to {token_file}')
        elif words:
            print('commands: block HOST, protect|notify|sound on|off, token')
except KeyboardInterrupt:
    pass
