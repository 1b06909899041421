// The Parse server of WelriRia's catalogue, users and licences: the real parse-server
// package on PostgreSQL, mounted at /1/ on 127.0.0.1:1337, with the app's own default
// Parse parameters (AppWideCode.JaParseBackEndServer) as its app id and keys.
const express = require('express');
const { ParseServer } = require('parse-server');

const port = process.env.PARSE_PORT || 1337;
const config = {
  databaseURI: process.env.PARSE_DATABASE_URI || 'postgres://welriria:welriria@127.0.0.1:5432/welriria',
  appId: 'PARSE_KEY_1',
  masterKey: 'PARSE_KEY_2',
  restAPIKey: 'PARSE_KEY_3',
  serverURL: `http://127.0.0.1:${port}/1`,
  masterKeyIps: ['127.0.0.1', '::1', '::ffff:127.0.0.1'],
  allowClientClassCreation: true,
  logLevel: 'warn',
};

(async () => {
  const server = new ParseServer(config);
  await server.start();
  const app = express();
  app.use('/1', server.app);
  app.listen(port, '127.0.0.1', () => console.log(`parse-server on http://127.0.0.1:${port}/1/`));
})();
