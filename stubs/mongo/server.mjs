// Stand-in for a MongoDB server: no MongoDB server can be had on this machine, so this starts the
// MongoDB-wire-compatible in-memory server CongoServer of the npm package @push.rocks/smartmongo
// on 127.0.0.1:27017, where the real MongoDB.Driver of the service talks to it.
import { CongoServer } from '@push.rocks/smartmongo/dist_ts/congodb/index.js';

await new CongoServer({ host: '127.0.0.1', port: 27017 }).start();
console.log('Mongo stand-in listening on 127.0.0.1:27017');
