using JalvaRel.Data;
