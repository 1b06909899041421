// The seed of the guide catalogue in the Parse server, from stubs/data/catalogue.json: each guide
// row in guideLive (live mode) and guide (internal mode), each setting (AllGuidesVersion) in
// settingsLive and settings. Parse makes the objectIds. A row already there (same guideId, or
// same key) is left as it is, so running it again changes nothing. Run by start.sh.
const path = require('path');
const catalogue = require(path.join(__dirname, '..', 'data', 'catalogue.json'));

const serverUrl = process.env.PARSE_SERVER_URL || 'http://127.0.0.1:1337/1/';
const headers = {
  'X-Parse-Application-Id': 'PARSE_KEY_1',
  'X-Parse-Master-Key': 'PARSE_KEY_2',
  'Content-Type': 'application/json',
};

async function parse(method, route, body) {
  const response = await fetch(new URL(route, serverUrl), { method, headers, body: body && JSON.stringify(body) });
  const json = await response.json();
  if (!response.ok) throw new Error(`Parse ${method} ${route}: ${JSON.stringify(json)}`);
  return json;
}

async function addIfMissing(cls, match, row) {
  const where = encodeURIComponent(JSON.stringify(match));
  const found = await parse('GET', `classes/${cls}?where=${where}&limit=1`);
  if (found.results.length > 0) return 0;
  await parse('POST', `classes/${cls}`, row);
  return 1;
}

(async () => {
  let added = 0;
  for (const cls of ['guideLive', 'guide']) {
    for (const { guideId, description, body, AppleProductId, free, live, featured, comingSoon } of catalogue.guides) {
      added += await addIfMissing(cls, { guideId },
        { guideId, description, body, AppleProductId, free, live, featured, comingSoon });
    }
  }
  for (const cls of ['settingsLive', 'settings']) {
    for (const { key, value } of catalogue.settings) {
      added += await addIfMissing(cls, { key }, { key, value });
    }
  }
  // The app asks for a user's licences with {"$or":[{"objectId":…},{"userLicenseId":…}]}: on Postgres a query
  // naming a column the class lacks answers no rows, where Parse on MongoDB still matches the objectId branch.
  const { fields } = await (await fetch(new URL('schemas/userLicense', serverUrl), { headers })).json();
  const column = { className: 'userLicense', fields: { userLicenseId: { type: 'String' } } };
  if (!fields) await parse('POST', 'schemas/userLicense', column);
  else if (!fields.userLicenseId) await parse('PUT', 'schemas/userLicense', column);
  console.log(`catalogue seed: ${added} rows added`);
})().catch((error) => {
  console.error(error.message);
  process.exit(1);
});
