/* Stand-in for the host's chart loader, loaded by VisiruleAnalyzer as
   prolog(loader). A chart file holds plain Prolog facts:

     box(Name, Type, X, Y, W, H, Text).
         Type is a key of vr_properties.brsh in VisiruleAnalyzer.cs; the
         question boxes are those whose Type question/1 names, Text is the
         question.
     link(From, To, Condition).
         Condition is true, a value the answer must equal, or a comparison
         such as >(10), held when Answer > 10.

   A run starts at the start box and, at each box, follows the first link
   whose condition the answer holds, until an end box. */

:- dynamic box/7, link/3, taken/1.

question(Type) :-
    memberchk(Type, [single_choice, multiple_choice, number_input,
                     integer_input, name_input, set_input]).

setfilepath('') :- !.
setfilepath(Dir) :-
    working_directory(_, Dir).

% File is read in the directory that setfilepath/1 set.
load_model(File) :-
    retractall(box(_, _, _, _, _, _, _)),
    retractall(link(_, _, _)),
    file_base_name(File, Base),
    setup_call_cleanup(open(Base, read, In), read_terms(In, Terms), close(In)),
    forall(( member(Term, Terms),
             functor(Term, Name, Arity),
             memberchk(Name/Arity, [box/7, link/3]) ),
           assertz(Term)).

read_terms(In, Terms) :-
    read_term(In, Term, []),
    (   Term == end_of_file
    ->  Terms = []
    ;   Terms = [Term|Rest],
        read_terms(In, Rest)
    ).

get_questions :-
    findall(Quoted,
            ( box(_, Type, _, _, _, _, Text),
              question(Type),
              format(atom(Quoted), '`~w`', [Text]) ),
            Questions),
    atomic_list_concat(Questions, '\x02\', Out),
    write(Out).

init_path :-
    retractall(taken(_)).

% Mapping holds Box = Column terms; Data and Schema are in the same order.
runagainstrow(Data, Schema, Mapping, run) :-
    box(Start, start, _, _, _, _, _), !,
    walk(Start, Data, Schema, Mapping, [Start]).

walk(Box, _, _, _, Taken) :-
    box(Box, end, _, _, _, _, Text), !,
    write(Text),
    reverse(Taken, Path),
    assertz(taken(Path)).
walk(Box, Data, Schema, Mapping, Taken) :-
    answer(Box, Data, Schema, Mapping, Answer),
    once(( link(Box, To, Condition), holds(Condition, Answer) )),
    walk(To, Data, Schema, Mapping, [To|Taken]).

% A box that asks nothing leaves Answer unbound, so only a true link holds.
answer(Box, Data, Schema, Mapping, Answer) :-
    box(Box, Type, _, _, _, _, _),
    (   question(Type)
    ->  memberchk(Box = Column, Mapping),
        nth1(Index, Schema, Column),
        nth1(Index, Data, Answer)
    ;   true
    ).

holds(true, _) :- !.
holds(Condition, Answer) :-
    compound(Condition),
    Condition =.. [Op, Value],
    memberchk(Op, [<, >, =<, >=, =:=, =\=]), !,
    number(Answer),
    Test =.. [Op, Answer, Value],
    call(Test).
holds(Condition, Answer) :-
    Condition == Answer.

% Drawing goals: fields are separated by the character 2.

get_size :-
    aggregate_all(max(R), (box(_, _, X, _, W, _, _), R is X + W), Width),
    aggregate_all(max(B), (box(_, _, _, Y, _, H, _), B is Y + H), Height),
    format('~w\x02\~w', [Width, Height]).

% One solution for each distinct path taken since init_path, in the order
% first taken: its share of the runs, then the centre of each box on it.
get_path :-
    findall(Path, taken(Path), Paths),
    length(Paths, Runs),
    list_to_set(Paths, Distinct),
    member(Path, Distinct),
    include(==(Path), Paths, Same),
    length(Same, Count),
    Share is Count / Runs,
    write(Share),
    forall(( member(Box, Path), box(Box, _, X, Y, W, H, _) ),
           ( CX is X + W // 2, CY is Y + H // 2,
             format('\x02\~w\x02\~w', [CX, CY]) )).

% From the bottom centre of From to the top centre of To; line type 0 into
% an elbow box, else 1.
get_link :-
    link(From, To, _),
    box(From, _, X1, Y1, W1, H1, _),
    box(To, Type, X2, Y2, W2, _, _),
    FX is X1 + W1 // 2, FY is Y1 + H1,
    TX is X2 + W2 // 2,
    ( Type == elbow -> Line = 0 ; Line = 1 ),
    format('~w\x02\~w\x02\~w\x02\~w\x02\~w', [FX, FY, TX, Y2, Line]).

get_node :-
    box(_, Type, X, Y, W, H, Text),
    format('~w\x02\~w\x02\~w\x02\~w\x02\~w\x02\~w', [X, Y, W, H, Type, Text]).
