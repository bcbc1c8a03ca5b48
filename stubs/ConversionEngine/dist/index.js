// Stand-in for the conversion engine, the product's own Node program, which is not in this
// repository. It does the work the app asks of it in the plainest way: each .js, .mjs and .cjs
// becomes .ts and each .jsx becomes .tsx, written as ConversionService writes them (a header of
// the options that are on, then the source unchanged), with a tsconfig.json when asked.
//
// Start: node dist/index.js [port]. It listens on 127.0.0.1 (any free port when none is given)
// and prints "listening on 127.0.0.1:PORT" once it takes requests.
// POST /convert?moduleSystem=&strictMode=&generateTsConfig=&inferTypes=&handleJsx= (True/False)
// takes a zip of source files and answers with a zip of the results, or an error status and a
// plain-text message.
const http = require('http');
const path = require('path');
const AdmZip = require('adm-zip');

const EXTENSIONS = { '.js': '.ts', '.mjs': '.ts', '.cjs': '.ts', '.jsx': '.tsx' };

function header(options) {
  const lines = ['// Converted from JavaScript'];
  if (options.moduleSystem) lines.push('// Module system: enabled');
  if (options.strictMode) lines.push('// Strict mode: enabled');
  if (options.inferTypes) lines.push('// Type inference: enabled');
  if (options.handleJsx) lines.push('// JSX handling: enabled');
  return lines.join('\n') + '\n\n';
}

function tsconfig(options) {
  const compilerOptions = {
    target: 'ES2022',
    module: options.moduleSystem ? 'ESNext' : 'None',
    moduleResolution: options.moduleSystem ? 'bundler' : 'node10',
    jsx: options.handleJsx ? 'react-jsx' : 'preserve',
    strict: options.strictMode,
    esModuleInterop: true,
    skipLibCheck: true,
    resolveJsonModule: options.moduleSystem,
    isolatedModules: true,
    declaration: false
  };
  return JSON.stringify({ compilerOptions, include: [options.moduleSystem ? 'src/**/*' : '**/*'], exclude: ['node_modules'] }, null, 2) + '\n';
}

function convert(zipBytes, options) {
  const output = new AdmZip();
  for (const entry of new AdmZip(zipBytes).getEntries()) {
    const ext = path.extname(entry.entryName).toLowerCase();
    if (entry.isDirectory || !EXTENSIONS[ext]) continue;
    const name = path.basename(entry.entryName, path.extname(entry.entryName)) + EXTENSIONS[ext];
    const folder = options.moduleSystem ? 'src/components/' : '';
    if (output.getEntry(folder + name)) throw new Error(`${folder + name} would be written from two files`);
    output.addFile(folder + name, Buffer.from(header(options) + entry.getData().toString('utf8')));
  }
  if (options.generateTsConfig) output.addFile('tsconfig.json', Buffer.from(tsconfig(options)));
  return output.toBuffer();
}

const server = http.createServer((req, res) => {
  const url = new URL(req.url, 'http://127.0.0.1');
  if (req.method !== 'POST' || url.pathname !== '/convert') {
    res.writeHead(404, { 'Content-Type': 'text/plain' });
    return res.end('Not found');
  }
  const chunks = [];
  req.on('data', (chunk) => chunks.push(chunk));
  req.on('end', () => {
    const options = {};
    for (const key of ['moduleSystem', 'strictMode', 'generateTsConfig', 'inferTypes', 'handleJsx'])
      options[key] = /^true$/i.test(url.searchParams.get(key));
    try {
      const zip = convert(Buffer.concat(chunks), options);
      res.writeHead(200, { 'Content-Type': 'application/zip' });
      res.end(zip);
    } catch (err) {
      res.writeHead(400, { 'Content-Type': 'text/plain' });
      res.end(`Could not convert the archive: ${err.message}`);
    }
  });
});

server.listen(Number(process.argv[2]) || 0, '127.0.0.1', () => {
  console.log(`listening on 127.0.0.1:${server.address().port}`);
});
