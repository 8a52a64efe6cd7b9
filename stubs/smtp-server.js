// Stand-in for the real mail server: a small SMTP server on 127.0.0.1 that the e-mailer can send
// to on this machine. It prints each message it accepts instead of delivering it.
// Usage: node stubs/smtp-server.js [port] [user password]
const fs = require('fs');
const path = require('path');
const { execFileSync } = require('child_process');
const { SMTPServer } = require('smtp-server');

const [port = '2525', user, password] = process.argv.slice(2);
const certFile = path.join(__dirname, 'localhost.crt');
const keyFile = path.join(__dirname, 'localhost.key');

// A self-signed certificate for STARTTLS, made at the first start
if (!fs.existsSync(certFile) || !fs.existsSync(keyFile)) {
	execFileSync('openssl', ['req', '-x509', '-newkey', 'rsa:2048', '-nodes', '-days', '3650',
		'-keyout', keyFile, '-out', certFile, '-subj', '/CN=localhost',
		'-addext', 'subjectAltName=DNS:localhost,IP:127.0.0.1'], { stdio: 'ignore' });
}

const server = new SMTPServer({
	key: fs.readFileSync(keyFile),
	cert: fs.readFileSync(certFile),
	hideDSN: false,
	allowInsecureAuth: true,
	authMethods: ['LOGIN', 'PLAIN'],
	// Without a user no AUTH is offered, and none is required
	disabledCommands: user === undefined ? ['AUTH'] : [],
	onAuth(auth, session, callback) {
		if (auth.username === user && auth.password === password) {
			return callback(null, { user: auth.username });
		}
		const error = new Error('Invalid username or password');
		error.responseCode = 535;
		callback(error);
	},
	onData(stream, session, callback) {
		const chunks = [];
		stream.on('data', (chunk) => chunks.push(chunk));
		stream.on('end', () => {
			const envelope = session.envelope;
			console.log('User: ' + (session.user || '(none)'));
			console.log('TLS: ' + (session.secure ? 'yes' : 'no'));
			console.log('MAIL FROM: ' + envelope.mailFrom.address);
			for (const rcpt of envelope.rcptTo) {
				console.log('RCPT TO: ' + rcpt.address + (rcpt.dsn && rcpt.dsn.notify ? ' NOTIFY=' + rcpt.dsn.notify.join(',') : ''));
			}
			console.log(Buffer.concat(chunks).toString());
			callback(null, 'Message accepted');
		});
	},
});

server.on('error', (error) => console.error(error.message));
server.listen(Number(port), '127.0.0.1', () => console.log('Listening on 127.0.0.1:' + port));
