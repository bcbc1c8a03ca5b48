// Stand-in for the account service, which can't be reached from here. It signs in the users of
// users.json beside it and answers with their account on the Free plan, in the JSON shape that
// AuthService and AccountInfo read. Tokens live in memory until the process ends.
//
// Start: node stubs/AccountService/server.js [port]. It listens on 127.0.0.1 (any free port when
// none is given) and prints "listening on 127.0.0.1:PORT" once it takes requests.
// POST /v1/auth/login {email, password} answers {token, account}, or 401 {error: {code, message}}.
// GET /v1/account with "Authorization: Bearer TOKEN" answers {account} for a token it issued,
// else 401.
const http = require('http');
const crypto = require('crypto');
const users = require('./users.json');

const tokens = new Map();

function account(email) {
  return {
    email,
    plan: { name: 'free', display_name: 'Free', has_jsx: true, has_strict: true, has_deep_scan: false },
    limits: { files_per_conversion: 5, file_size: '200 KB', max_upload_bytes: 1048576, max_file_size_bytes: 204800 }
  };
}

function send(res, status, body) {
  res.writeHead(status, { 'Content-Type': 'application/json' });
  res.end(JSON.stringify(body));
}

function refuse(res, code, message) {
  send(res, 401, { error: { code, message } });
}

const server = http.createServer((req, res) => {
  let body = '';
  req.on('data', (chunk) => (body += chunk));
  req.on('end', () => {
    if (req.method === 'POST' && req.url === '/v1/auth/login') {
      let credentials;
      try {
        credentials = JSON.parse(body);
      } catch {
        return send(res, 400, { error: { code: 'bad_request', message: 'The request is not JSON.' } });
      }
      const user = users.find((u) => u.email === credentials.email && u.password === credentials.password);
      if (!user) return refuse(res, 'invalid_credentials', 'Invalid email or password.');
      const token = crypto.randomUUID();
      tokens.set(token, user.email);
      return send(res, 200, { token, account: account(user.email) });
    }
    if (req.method === 'GET' && req.url === '/v1/account') {
      const token = (req.headers.authorization || '').replace(/^Bearer /, '');
      const email = tokens.get(token);
      if (!email) return refuse(res, 'invalid_token', 'The token is not valid.');
      return send(res, 200, { account: account(email) });
    }
    send(res, 404, { error: { code: 'not_found', message: 'Not found.' } });
  });
});

server.listen(Number(process.argv[2]) || 0, '127.0.0.1', () => {
  console.log(`listening on 127.0.0.1:${server.address().port}`);
});
